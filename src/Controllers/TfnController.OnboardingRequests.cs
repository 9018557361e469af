namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// Request bodies of the onboarding preview and of creating orders from TFN transactions. They
    /// stand here because TfnController.OnboardingCreateOrders.cs, which declares the same shapes, is out of the build.
    /// </summary>
    public partial class TfnController
    {
        public class TfnOnboardingPreviewRequest
        {
            public string SubCode { get; set; }
            public string CustomerNumber { get; set; }
            public string Environment { get; set; }
            public string Username { get; set; }
            public string Password { get; set; }
            public string StartDate { get; set; } = string.Empty;
            public string EndDate { get; set; } = string.Empty;
        }

        public class TfnOnboardingOrdersRequest
        {
            public string SubCode { get; set; }
            public string CustomerNumber { get; set; }
            public string Environment { get; set; }
            public string Username { get; set; }
            public string Password { get; set; }
            public List<TfnOnboardingOrderItemRequest> Orders { get; set; } = new List<TfnOnboardingOrderItemRequest>();
        }

        public class TfnOnboardingOrderItemRequest
        {
            public string TransactionId { get; set; } = string.Empty;
            public string TfnOrderNumber { get; set; } = string.Empty;
            public string SelectedRegNo { get; set; } = string.Empty;
            public string SupplierNumber { get; set; } = string.Empty;
            public string CustomerNumber { get; set; }
            public DateTime? TransactionDate { get; set; }
            public int? DepotCode { get; set; }
            public string SupplierName { get; set; }
            public decimal Litres { get; set; }
            public int Odometer { get; set; }
        }
    }
}
