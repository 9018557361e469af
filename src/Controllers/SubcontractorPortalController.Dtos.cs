namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class SubcontractorPortalController
    {
        public class SubcontractorLoginRequest
        {
            public string Email { get; set; } = string.Empty;
            public string Password { get; set; } = string.Empty;
        }

        public class SubcontractorForgotPasswordRequest
        {
            public string Email { get; set; } = string.Empty;
        }

        public class SubcontractorConfirmResetRequest
        {
            public string Email { get; set; } = string.Empty;
            public string Token { get; set; } = string.Empty;
            public string NewPassword { get; set; } = string.Empty;
        }

        public class SubcontractorResetPasswordRequest
        {
            public string Email { get; set; } = string.Empty;
            public string NewPassword { get; set; } = string.Empty;
        }
    }
}
