/*
 * Exercises DatabaseHelper against a Python server script that the constructor starts on a free
 * loopback port with a new data folder, and that Dispose kills before deleting that folder.
 * Because xUnit builds a new instance for each test, every test gets its own server and the sample
 * rows. Two connection strings reach the same port: one to database Pos as sa, one to Pms as user
 * pms. Small helpers turn results into strings so whole lists compare in order, and ShownError
 * closes the error box the helper shows on failure and returns its text.
 */
using PosVatUpdater.DbHelper;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace PosVatUpdater.Tests
{
    /// <summary>
    /// Each test starts stubs/sqlserver.py on a free port with a fresh data folder, so each begins
    /// from the sample rows of stubs/Pos.sql and stubs/Pms.sql.
    /// </summary>
    public class DatabaseHelperTests : IDisposable
    {
        readonly DatabaseHelper helper = new DatabaseHelper();
        /// <summary>
        /// A random name under the temp path, passed to the server as its data folder and deleted
        /// with everything in it in Dispose.
        /// </summary>
        readonly string data = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly Process server;
        readonly string pos, pms;

        public DatabaseHelperTests()
        {
            // Port 0 makes the OS choose a free port; the listener is stopped again so the server
            // can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Walks up from the test binaries' folder, parent by parent, until a folder containing
            // stubs/sqlserver.py is found.
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "sqlserver.py"))) root = Path.GetDirectoryName(root);
            string arguments = $"\"{Path.Combine(root, "stubs", "sqlserver.py")}\" --port {port} --data \"{data}\"";
            server = Process.Start(new ProcessStartInfo("python3", arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            // Waits for the server's first output line before any test connects; standard output
            // is redirected above so it can be read here.
            server.StandardOutput.ReadLine();
            pos = $"Server=127.0.0.1,{port};Database=Pos;User Id=sa;Password=x";
            pms = $"Server=127.0.0.1,{port};Database=Pms;User Id=pms;Password=x";
        }

        public void Dispose()
        {
            // WaitForExit after Kill lets the process end before its data folder is deleted.
            server.Kill();
            server.WaitForExit();
            Directory.Delete(data, true);
        }

        /// <summary>
        /// VAT ids of the product's details, in the order the helper returns them.
        /// </summary>
        IEnumerable<long?> VatIds(long productId) => helper.GetPriceListDetailsOfProduct(pos, productId).Select(d => d.VatId);

        /// <summary>
        /// Sorted, so the comparison does not depend on the order in which the rows come back.
        /// </summary>
        IEnumerable<string> Mappings(long productCategoryId, int hotelId) =>
            helper.GetDistinctTransferMappingsForProductCategory(pos, productCategoryId, hotelId)
                .Select(m => $"{m.PmsDepartmentId} {m.PmsDepDescription} {m.ProductCategoryId} {m.HotelId}").OrderBy(m => m);

        /// <summary>Closes the message box that the call shows and returns its text.</summary>
        static string ShownError(Action call)
        {
            // Keeps Windows Forms from installing its synchronization context on the test thread
            // when the timer and the box are created.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            string caption = null, text = null;
            // This Windows Forms timer ticks through the message loop that the modal box runs, so
            // it fires every 100 ms while call() is still blocked inside the box.
            using (Timer timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    // The first open form is taken as the box; a tick before the box appears does
                    // nothing.
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault();
                    if (box == null) return;
                    caption = box.Text;
                    // The body text is read through reflection from the box's non-public instance
                    // field msgbox_text.
                    text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                    box.Close();
                };
                timer.Start();
                call();
            }
            // If call() returns without ever showing a box, caption stays null and this assertion
            // fails.
            Assert.Equal("Error", caption);
            return text;
        }

        [Fact]
        public void BrowsesTheCatalogue()
        {
            Assert.Equal(new[] { "1 Drinks", "2 Food" }, helper.GetProductCategories(pos).Select(c => c.Id + " " + c.Description));
            Assert.Equal(new[] { "1 VAT 24%", "2 VAT 13%", "3 VAT 6%" }, helper.GetVats(pos).Select(v => v.Id + " " + v.Description));
            Assert.Equal(new[] { "1 Coffee Hot 1", "2 Beer Draught 1" },
                helper.GetProductsOfProductCategory(pos, 1).Select(p => $"{p.Id} {p.Description} {p.ExtraDescription} {p.ProductCategoryId}"));
            List<DatabaseModels.PriceListDetail> details = helper.GetPriceListDetailsOfProduct(pos, 1);
            // Detail 1 has no ingredient and VAT 1, while detail 2 has ingredient 7 and no VAT.
            Assert.Equal(new[] { "1 1 null 1", "2 1 7 null" }, details.Select(d => $"{d.Id} {d.ProductId} {d.IngredientId?.ToString() ?? "null"} {d.VatId?.ToString() ?? "null"}"));
        }

        [Fact]
        public void SetsTheVatOfPriceListDetails()
        {
            // A null VAT is written as well: detail 1 is cleared, detail 2 gets 3, and product 2's
            // detail keeps VAT 1.
            helper.UpdatePriceListDetails(pos, new List<DatabaseModels.PriceListDetail> {
                new DatabaseModels.PriceListDetail { Id = 1, VatId = null },
                new DatabaseModels.PriceListDetail { Id = 2, VatId = 3 } });
            Assert.Equal(new long?[] { null, 3 }, VatIds(1));
            Assert.Equal(new long?[] { 1 }, VatIds(2));
        }

        [Fact]
        public void ListsTheHotels()
        {
            Assert.Equal(new[] { "Sea View 127.0.0.1 pms secret Pms 1 10", "Hill Top 127.0.0.1 pms secret Pms 2 20" },
                helper.GetHotels(pos).Select(h => $"{h.HotelName} {h.ServerName} {h.DBUserName} {h.DBPassword} {h.DBName} {h.MPEHotel} {h.HotelId}"));
        }

        [Fact]
        public void ListsAHotelsPmsDepartmentsStatusZeroFirst()
        {
            // The expected order is not by id, since 5 comes before 3.
            Assert.Equal(new[] { "1 Restaurant", "5 Room Service", "3 Bar", "4 Pool Bar" },
                helper.GetPmsDepartments(pms, "pms", 1).Select(d => d.DepartmentId + " " + d.Description));
        }

        [Fact]
        public void ListsTheDistinctTransferMappingsOfACategoryInAHotel()
        {
            Assert.Equal(new[] { "3 Bar 1 10", "5 Room Service 1 10" }, Mappings(1, 10));
        }

        [Fact]
        public void MovesOnlyThatCategorysAndHotelsMappingsOfTheOldDepartment()
        {
            // Moves department 3 to 4 only for category 1 in hotel 10, so department 5, category 2
            // and hotel 20 keep their rows.
            helper.UpdateTransferMappingsOfSelectedProductCategoryIdAndHotelId(pos, 1, 10, 3, 4, "Pool Bar");
            Assert.Equal(new[] { "4 Pool Bar 1 10", "5 Room Service 1 10" }, Mappings(1, 10));
            Assert.Equal(new[] { "3 Bar 2 10" }, Mappings(2, 10));
            Assert.Equal(new[] { "3 Bar 1 20" }, Mappings(1, 20));
        }

        [Fact]
        public void ShowsFailuresInABoxAndReturns()
        {
            List<DatabaseModels.PmsDepartment> departments = new List<DatabaseModels.PmsDepartment>();
            // The list starts non-null, so the null afterwards shows that the method itself
            // returned null once the box closed.
            Assert.Contains("Could not find stored procedure 'nobody.GetDepartments'.", ShownError(() => departments = helper.GetPmsDepartments(pms, "nobody", 1)));
            Assert.Null(departments);

            List<DatabaseModels.Vat> vats = new List<DatabaseModels.Vat>();
            // Asking the Pms database for the POS Vat table fails; the box is shown and null is
            // returned.
            Assert.Contains("no such table: Vat", ShownError(() => vats = helper.GetVats(pms)));
            Assert.Null(vats);

            // The second row names a VAT that does not exist: the first stays written, the third is skipped.
            Assert.Contains("FOREIGN KEY constraint failed", ShownError(() => helper.UpdatePriceListDetails(pos, new List<DatabaseModels.PriceListDetail> {
                new DatabaseModels.PriceListDetail { Id = 1, VatId = 2 },
                new DatabaseModels.PriceListDetail { Id = 2, VatId = 99 },
                new DatabaseModels.PriceListDetail { Id = 3, VatId = 2 } })));
            // Detail 1 of product 1 keeps VAT 2 after the failure, so the rows written before the
            // failing one are not undone.
            Assert.Equal(new long?[] { 2, null }, VatIds(1));
            // Detail 3 is product 2's detail, and it still has VAT 1.
            Assert.Equal(new long?[] { 1 }, VatIds(2));
        }
    }
}
