/*
 * Marks the response to each GET request handled by MVC with Cache-Control: no-store just before
 * its result is written; other methods pass through untouched.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;


namespace Talrato.Management.Filters
{
    public class CacheControlFilter : IResultFilter {

        
        public void OnResultExecuted(ResultExecutedContext context)
        {
            
        }

        public void OnResultExecuting(ResultExecutingContext context)
        {
            if (context.HttpContext.Request.Method == "GET" && context.HttpContext.Response != null)
            {
                // Append keeps any Cache-Control value set earlier and adds this one beside it.
                context.HttpContext.Response.Headers.Append("Cache-Control",Microsoft.Net.Http.Headers.CacheControlHeaderValue.NoStoreString);
            }

        }

    }

}
