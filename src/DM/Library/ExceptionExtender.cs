using System;
using System.Text;

namespace DM.Library
{
    public static class ExceptionExtender
    {
        /// <summary>The messages of the exception and all its inner exceptions, then the stack trace.</summary>
        public static string ReadAllExceptions(this Exception ex)
        {
            var sb = new StringBuilder();
            for (var e = ex; e != null; e = e.InnerException)
            {
                sb.AppendLine(e.GetType().Name + ": " + e.Message);
            }
            sb.Append(ex?.StackTrace);
            return sb.ToString();
        }
    }
}
