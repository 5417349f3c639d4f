// Stands in for Google.Apis.Bigquery.v2's BigqueryService, which no registry here serves: only the
// OAuth scopes the BigQuery driver asks for.
namespace Google.Apis.Bigquery.v2
{
    public class BigqueryService
    {
        public static class Scope
        {
            public const string Bigquery = "https://www.googleapis.com/auth/bigquery";
            public const string BigqueryInsertdata = "https://www.googleapis.com/auth/bigquery.insertdata";
            public const string DevstorageFullControl = "https://www.googleapis.com/auth/devstorage.full_control";
            public const string CloudPlatform = "https://www.googleapis.com/auth/cloud-platform";
        }
    }
}
