/*
 * Reads lookup rows from a SQL Server database with Dapper and writes back changed VAT ids and
 * department mappings, each method opening its own connection from the string it is given. Query
 * methods build a list from the rows, and on any exception they show the message in a dialog and
 * return null, so null means the read failed while an empty list means no rows matched. The two
 * update methods return nothing and report failures only through the same dialog. Keys read by one
 * method feed the next: category ids select products, product ids select price list details, and
 * those details come back edited for the update.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Forms;

namespace PosVatUpdater.DbHelper
{
    public class DatabaseHelper
    {
        public DatabaseHelper() { }

        public List<DatabaseModels.ProductCategory> GetProductCategories(string connectionString) {

            List<DatabaseModels.ProductCategory> list = new List<DatabaseModels.ProductCategory>();

            try
            {
                // Dapper opens the closed connection for the query and closes it afterwards, and
                // the using block disposes it even when the query throws.
                using (IDbConnection conn = new SqlConnection(connectionString))
                {
                    string sp = @"SELECT * FROM ProductCategories";

                    // Rows map to properties by column name, so the table's Id and Description
                    // columns fill ProductCategory.
                    list = conn.Query<DatabaseModels.ProductCategory>(sp).ToList();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

                // Replacing the list with null lets the caller tell a failed read from an empty
                // table, since the error has already been shown here.
                list = null;
            }

            return list;

        }

        public List<DatabaseModels.Vat> GetVats(string connectionString)
        {

            List<DatabaseModels.Vat> list = new List<DatabaseModels.Vat>();

            try
            {
                using (IDbConnection conn = new SqlConnection(connectionString))
                {
                    string sp = @"SELECT * FROM Vat";

                    list = conn.Query<DatabaseModels.Vat>(sp).ToList();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

                list = null;
            }

            return list;

        }

        public List<DatabaseModels.Product> GetProductsOfProductCategory(string connectionString,long productCategoryId) {

            List<DatabaseModels.Product> list = new List<DatabaseModels.Product>();

            try
            {
                using (IDbConnection conn = new SqlConnection(connectionString))
                {
                    string sp = @"SELECT * FROM Product WHERE ProductCategoryId = @id";

                    // The category id is sent as the @id parameter, so only products whose
                    // ProductCategoryId equals it are returned.
                    list = conn.Query<DatabaseModels.Product>(sp, new { id = productCategoryId }).ToList();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

                list = null;
            }

            return list;

        }

        public List<DatabaseModels.PriceListDetail> GetPriceListDetailsOfProduct(string connectionString, long productId)
        {

            List<DatabaseModels.PriceListDetail> list = new List<DatabaseModels.PriceListDetail>();

            try
            {
                using (IDbConnection conn = new SqlConnection(connectionString))
                {
                    string sp = @"SELECT * FROM PriceListDetail WHERE ProductId = @id";

                    // Each row returned is one price list detail of the product, and its VatId is
                    // the value the update method later writes back.
                    list = conn.Query<DatabaseModels.PriceListDetail>(sp, new { id = productId }).ToList();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

                list = null;
            }

            return list;

        }

        public List<DatabaseModels.HotelInfo> GetHotels(string connectionString) {

            List<DatabaseModels.HotelInfo> list = new List<DatabaseModels.HotelInfo>();

            try
            {
                using (IDbConnection conn = new SqlConnection(connectionString))
                {
                    string sp = @"SELECT * FROM HotelInfo";

                    list = conn.Query<DatabaseModels.HotelInfo>(sp).ToList();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

                list = null;
            }

            return list;

        }

        /// <summary>
        /// The user value is used as the schema that owns the GetDepartments stored procedure, and
        /// hotelId selects which hotel's departments it returns.
        /// </summary>
        public List<DatabaseModels.PmsDepartment> GetPmsDepartments(string connectionString,string user, short hotelId) {

            List<DatabaseModels.PmsDepartment> list = new List<DatabaseModels.PmsDepartment>();

            try
            {
                using (IDbConnection conn = new SqlConnection(connectionString))
                {
                    List<DatabaseModels.PmsDepartment> statusZeroDepartments;
                    List<DatabaseModels.PmsDepartment> statusOneDepartments;

                    var sp = user + ".GetDepartments";

                    // The same procedure runs twice on one connection, first with status 0 and
                    // then with status 1, and the combined list keeps that order: every status 0
                    // department comes before any status 1 department.
                    statusZeroDepartments = conn.Query<DatabaseModels.PmsDepartment>(sp, new { hotelid = hotelId, status = 0 }, commandType: CommandType.StoredProcedure).ToList();

                    foreach (DatabaseModels.PmsDepartment item in statusZeroDepartments) {
                        list.Add(item);
                    }

                    statusOneDepartments = conn.Query<DatabaseModels.PmsDepartment>(sp, new { hotelid = hotelId, status = 1 }, commandType: CommandType.StoredProcedure).ToList();

                    foreach (DatabaseModels.PmsDepartment item in statusOneDepartments)
                    {
                        list.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

                // If the second call fails after the first succeeded, the status 0 rows already
                // collected are discarded along with it.
                list = null;
            }

            return list;

        }

        public List<DatabaseModels.TransferMappings> GetDistinctTransferMappingsForProductCategory(string connectionString, long productCategoryId, int hotelId) {
            
            List<DatabaseModels.TransferMappings> list = new List<DatabaseModels.TransferMappings>();

            try
            {
                using (IDbConnection conn = new SqlConnection(connectionString))
                {
                    // DISTINCT over these four columns makes rows that differ only in columns not
                    // selected collapse into one, so two mappings with the same department,
                    // category and hotel come back as a single entry.
                    string sp = @"SELECT DISTINCT PmsDepartmentId, PmsDepDescription, ProductCategoryId, HotelId FROM TransferMappings WHERE ProductCategoryId = @prodCatId AND HotelId = @hotId";

                    list = conn.Query<DatabaseModels.TransferMappings>(sp, new { prodCatId = productCategoryId, hotId = hotelId}).ToList();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

                list = null;
            }

            return list;

        }

        public void UpdatePriceListDetails(string connectionString, List<DatabaseModels.PriceListDetail> priceListDetails) {

            try
            {
                using (IDbConnection conn = new SqlConnection(connectionString))
                {
                    // Each item is sent as a separate statement with no transaction, so if one
                    // fails the earlier items stay updated and the later ones are not attempted. A
                    // null list throws inside the try and ends in the error dialog.
                    foreach (DatabaseModels.PriceListDetail item in priceListDetails)
                    {
                        string sp = @"UPDATE PriceListDetail SET VatId = @newId WHERE Id = @id";

                        // Only VatId is written, and the row is found by the item's Id, so a
                        // changed ProductId or IngredientId on the item has no effect.
                        int result = conn.Query<DatabaseModels.PriceListDetail>(sp, new { newId = item.VatId, id = item.Id }).Count();
                    }
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

        }

        public void UpdateTransferMappingsOfSelectedProductCategoryIdAndHotelId(string connectionString, long productCategoryId, int hotelId, long oldPmsDepartmentId, long newPmsDepartmentId, string newPmsDepartmentDescription)
        {

            try
            {
                using (IDbConnection conn = new SqlConnection(connectionString))
                {
                    // The old department id is part of the filter, so only mappings of this
                    // category and hotel still pointing at that department move to the new one. If
                    // none match, nothing changes and no error is shown.
                    string sp = @"UPDATE TransferMappings SET PmsDepartmentId = @newPmsDepId, PmsDepDescription = @newPmsDepDescr WHERE ProductCategoryId = @prodCatId AND HotelId = @hotId AND PmsDepartmentId = @oldPmsDepId";

                    int result = conn.Query<DatabaseModels.PriceListDetail>(sp, new { newPmsDepId = newPmsDepartmentId, newPmsDepDescr = newPmsDepartmentDescription, prodCatId = productCategoryId, hotId = hotelId, oldPmsDepId = oldPmsDepartmentId }).Count();
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

        }
    }
}
