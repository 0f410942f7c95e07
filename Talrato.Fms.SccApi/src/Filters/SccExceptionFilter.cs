/*
 * Global exception filter that turns any unhandled action exception into a JSON Result<int>
 * response. The response's ReturnObject repeats the HTTP status code that was sent.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Newtonsoft.Json;

using Talrato.Fms.Data.Utils;

namespace Talrato.Fms.SccApi.Filters
{
   public class SccExceptionFilter : IExceptionFilter
   {
        public void OnException(ExceptionContext context)
        {
            var result = new Result<int>();
            HttpStatusCode httpStatusCode = HttpStatusCode.InternalServerError;
            string exMessage = string.Empty;

            System.Type exType = context.Exception.GetType();

            // Types are compared exactly, so subclasses of these exceptions fall into the final
            // branch.
            if (exType == typeof(System.UnauthorizedAccessException))
            {
                exMessage = "Unauthorized Access";
                httpStatusCode = HttpStatusCode.Unauthorized;
            }
            else if (exType == typeof(System.NotImplementedException))
            {
                exMessage = "A server error occurred.";
                httpStatusCode = HttpStatusCode.NotImplemented;
            }
            else
            {
                // Any other exception is sent as 404 and exposes its own message.
                exMessage = context.Exception.Message;
                httpStatusCode = HttpStatusCode.NotFound;
            }

            result.MessageList.Add(exMessage);
            result.ReturnObject = (int)httpStatusCode;

            // The body is the request's result, which the framework writes before the request ends.
            context.Result = new ContentResult { StatusCode = (int)httpStatusCode, ContentType = "application/json", Content = JsonConvert.SerializeObject(result) };
            // Marking the exception handled stops it from propagating further, so the
            // ContentResult above is what the client receives.
            context.ExceptionHandled = true;
        }
    }
}
