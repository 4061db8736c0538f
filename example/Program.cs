/*
 * Reads the VAT, category, product and hotel lists from the POS database and prints them. For each
 * product of the given category, it sets the VAT id of every price-list detail, writes them back
 * and rereads them to print what was stored. For each hotel, it opens that hotel's PMS database
 * with a connection string built from the hotel row, finds the requested department there, and
 * moves the category's distinct transfer mappings in that hotel onto it. A null from any list
 * lookup ends the run with exit code 1, a hotel without the department is skipped, and a full run
 * returns 0.
 */
using PosVatUpdater.DbHelper;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace PosVatUpdater.Example
{
    /// <summary>
    /// The caller's part: sets the VAT of a category's price-list details and moves the category's
    /// transfer mappings in every hotel to one PMS department. Arguments: the POS database's
    /// connection string, a product category id, a VAT id and a PMS department id.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string pos = args[0];
            long productCategoryId = long.Parse(args[1]);
            long vatId = long.Parse(args[2]);
            long pmsDepartmentId = long.Parse(args[3]);
            DatabaseHelper helper = new DatabaseHelper();

            List<DatabaseModels.Vat> vats = helper.GetVats(pos);
            List<DatabaseModels.ProductCategory> categories = helper.GetProductCategories(pos);
            List<DatabaseModels.Product> products = helper.GetProductsOfProductCategory(pos, productCategoryId);
            List<DatabaseModels.HotelInfo> hotels = helper.GetHotels(pos);
            // All four lists are read before any write, so a null from any of them stops the run
            // before anything has changed.
            if (vats == null || categories == null || products == null || hotels == null) return 1;

            vats.ForEach(v => Console.WriteLine("VAT " + v.Id + ": " + v.Description));
            categories.ForEach(c => Console.WriteLine("Category " + c.Id + ": " + c.Description));

            foreach (DatabaseModels.Product product in products)
            {
                List<DatabaseModels.PriceListDetail> details = helper.GetPriceListDetailsOfProduct(pos, product.Id);
                if (details == null) return 1;
                Console.WriteLine("Product " + product.Id + ": " + product.Description + " (" + product.ExtraDescription + ")");
                details.ForEach(d => Console.WriteLine("  detail " + d.Id + " VatId " + d.VatId));

                // The VAT is set only in memory on every detail of the product, whatever its
                // ingredient, and UpdatePriceListDetails then writes the whole list.
                details.ForEach(d => d.VatId = vatId);
                helper.UpdatePriceListDetails(pos, details);

                // Rereading prints what the database now holds rather than the values just set in
                // memory.
                details = helper.GetPriceListDetailsOfProduct(pos, product.Id);
                if (details == null) return 1;
                details.ForEach(d => Console.WriteLine("  now detail " + d.Id + " VatId " + d.VatId));
            }

            foreach (DatabaseModels.HotelInfo hotel in hotels)
            {
                // Server, catalogue and credentials all come from the hotel row in the POS
                // database, so each hotel may live on a different server.
                string pms = new SqlConnectionStringBuilder { DataSource = hotel.ServerName, InitialCatalog = hotel.DBName, UserID = hotel.DBUserName, Password = hotel.DBPassword }.ConnectionString;
                // The DB user name picks the schema of the stored procedure that is called, as the
                // test's error for user 'nobody' shows, and MPEHotel (1 in the sample rows)
                // selects the hotel inside the PMS.
                List<DatabaseModels.PmsDepartment> departments = helper.GetPmsDepartments(pms, hotel.DBUserName, hotel.MPEHotel.Value);
                // Mappings are keyed by HotelId (10 in the sample rows), not by the MPEHotel
                // number used for the PMS.
                List<DatabaseModels.TransferMappings> mappings = helper.GetDistinctTransferMappingsForProductCategory(pos, productCategoryId, hotel.HotelId.Value);
                if (departments == null || mappings == null) return 1;

                Console.WriteLine("Hotel " + hotel.HotelName + ": departments " + string.Join(", ", departments.Select(d => d.DepartmentId + " " + d.Description)));
                mappings.ForEach(m => Console.WriteLine("  mapping " + m.PmsDepartmentId + " " + m.PmsDepDescription));

                DatabaseModels.PmsDepartment department = departments.FirstOrDefault(d => d.DepartmentId == pmsDepartmentId);
                if (department == null) continue;
                foreach (DatabaseModels.TransferMappings mapping in mappings)
                {
                    // Each call moves the mappings that point at one old department id, parsed
                    // from the string PmsDepartmentId, to the new id and description. For example,
                    // 3 to 4 "Pool Bar" leaves the department 5 mappings alone.
                    helper.UpdateTransferMappingsOfSelectedProductCategoryIdAndHotelId(pos, productCategoryId, hotel.HotelId.Value, long.Parse(mapping.PmsDepartmentId), department.DepartmentId, department.Description);
                }

                mappings = helper.GetDistinctTransferMappingsForProductCategory(pos, productCategoryId, hotel.HotelId.Value);
                if (mappings == null) return 1;
                mappings.ForEach(m => Console.WriteLine("  now mapping " + m.PmsDepartmentId + " " + m.PmsDepDescription));
            }

            return 0;
        }
    }
}
