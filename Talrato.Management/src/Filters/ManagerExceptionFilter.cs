/*
 * Turns an exception thrown by a controller action or filter into a JSON Result<int> response. The
 * exception's exact type picks the status code and message, and the numeric status is also stored
 * in ReturnObject. Both the exception and the response body are logged.
 */
using Talrato.Fms.Data.Utils;
using Talrato.Management.Business.Operations;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Net;

namespace Talrato.Management.Filters
{
    public class ManagerExceptionFilter: IExceptionFilter
    {
        private readonly ILogger<ManagerExceptionFilter> _logger;
        

        public ManagerExceptionFilter(ILogger<ManagerExceptionFilter> logger)
        {
            _logger = logger;
            
        }



        public void OnException(ExceptionContext context)
        {
            var result = new Result<int>();

            HttpStatusCode httpStatus = HttpStatusCode.InternalServerError;
            string msg = String.Empty;
            // Types are compared exactly, so a subclass of UnauthorizedAccessException falls to
            // the last branch with status 500 and its own message.
            Type type = context.Exception.GetType();
            if (type == typeof(UnauthorizedAccessException))
            {
                msg = "Unauthorized Access";
                httpStatus=HttpStatusCode.Unauthorized;
            }
            else if (type == typeof(NotImplementedException))
            {
                msg="A server error occurred.";
                httpStatus=HttpStatusCode.NotImplemented;
            }
            else
            {
                // Any other exception sends its own Message with status 500: throwing
                // InvalidOperationException("x") gives MessageList ["x"] and ReturnObject 500.
                msg = context.Exception.Message;
            }

            result.MessageList.Add(msg);
            result.ReturnObject = (int)httpStatus;

            _logger.LogError(context.Exception, "Talrato Management Suite Exception: ");        
            _logger.LogError(JsonConvert.SerializeObject(result));
            // The body is the request's result, which the framework writes before the request
            // ends. Marked handled so the framework does not rethrow the exception or write its
            // own error response.
            context.Result = new ContentResult { StatusCode = (int)httpStatus, ContentType = "application/json", Content = JsonConvert.SerializeObject(result) };
            context.ExceptionHandled = true;
        }
                
    }
}
