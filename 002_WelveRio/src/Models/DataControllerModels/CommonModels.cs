/*
 * Shapes a paged, sorted and filtered data request (QueryModel with its OrderModel and FilterModel
 * items), a database-id request and a per-database permission scope entry. Only QueryModel has
 * logic, in its constructor.
 */
using System.Collections.Generic;

namespace WelveRio.Models.DataControllerModels
{
    public class CommonModels
    {

    }

    public class QueryModel
    {
        /// <summary>
        /// An object built without input starts at page 1 with 10 items and empty, non-null order
        /// and filter lists. Code can iterate those lists without a null check unless the input
        /// explicitly sets them to null.
        /// </summary>
        public QueryModel()
        {
            this.Filters = new List<FilterModel>();
            this.MultipleOrders = new List<OrderModel>();
            Page = 1;
            Count = 10;
        }
        public bool GetAll { get; set; }

        public int Page { get; set; }

        public int Count { get; set; }

        public List<OrderModel> MultipleOrders { get; set; }

        public OrderModel Order { get; set; }

        public List<FilterModel> Filters { get; set; }

    }

    public class OrderModel
    {
        public string FieldName { get; set; }

        public string Type { get; set; }
    }

    public class FilterModel
    {
        public string FieldName { get; set; }

        public string FilterValue { get; set; }

        public string Comparision { get; set; }
    }

    public class MultipleOrders
    {
        public List<OrderModel> Items { get; set; }
    }


    public class CommonPELRIMEXRequestModel
    {
        public int DatabaseId { get; set; }
    }

    public class UserDatabasePermissionScopeItem
    {
        public int DatabaseId { get; set; }

        public string DatabaseName { get; set; }

        public string Schema { get; set; }
    }
}
