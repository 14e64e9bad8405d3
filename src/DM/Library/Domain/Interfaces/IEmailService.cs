namespace DM.Library.Domain.Interfaces
{
    public interface IEmailService
    {
        /// <summary>Sends one mail; returns a text that tells what was done.</summary>
        string SendMessage(string[] to, string subject, string body, string[] attachments = null);
    }
}
