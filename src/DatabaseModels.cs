/*
 * Holds plain classes that Dapper fills from query results by matching column names to property
 * names, nested inside DatabaseModels and used by DatabaseHelper as both query results and update
 * input. Nullable properties accept NULL columns without failing the mapping.
 */
namespace PosVatUpdater.DbHelper
{
    public class DatabaseModels
    {
        public DatabaseModels() { }

        public class ProductCategory {
            public long Id { get; set; }
            public string Description { get; set; }
        }

        public class Vat
        {
            public long Id { get; set; }
            public string Description { get; set; }
        }

        public class Product {
            public long Id { get; set; }
            public string Description { get; set; }
            public string ExtraDescription { get; set; }
            public long? ProductCategoryId { get; set; }
        }

        public class PriceListDetail
        {
            public long Id { get; set; }
            public long? ProductId { get; set; }
            public long? IngredientId { get; set; }
            /// <summary>
            /// DatabaseHelper writes this value back as the row's new VatId, so a null here stores
            /// NULL.
            /// </summary>
            public long? VatId { get; set; }
        }

        public class HotelInfo
        {
            public long Id { get; set; }
            public string HotelName { get; set; }
            public string ServerName { get; set; }
            public string DBUserName { get; set; }
            public string DBPassword { get; set; }
            public string DBName { get; set; }
            public short? MPEHotel { get; set; }
            public int? HotelId { get; set; }
        }

        public class PmsDepartment
        {
            public string Description { get; set; }
            public long DepartmentId { get; set; }

        }

        /// <summary>
        /// Its four properties match the columns selected by the DISTINCT mapping query, and no
        /// other columns are read into it.
        /// </summary>
        public class TransferMappings {
            public string PmsDepartmentId { get; set; }
            public string PmsDepDescription { get; set; }
            public long ProductCategoryId { get; set; }
            public long HotelId { get; set; }
        }
    }
}
