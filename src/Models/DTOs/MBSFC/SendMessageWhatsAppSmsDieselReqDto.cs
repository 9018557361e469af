namespace Talnomex.Dashboard.Backend.Models.DTOs.MBSFC
{
    /// <summary>Request for a diesel WhatsApp/SMS message; DieselNotificationService names it by an alias and reads no member of it.</summary>
    public class SendMessageWhatsAppSmsDieselReqDto
    {
    }
}
