using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Portal
{
    /// <summary>
    /// Lets a request through only when its ApiKey header equals the REST key (Hydra-RESTAccess).
    /// Without a configured key every request is refused.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ApiKeyAttribute : Attribute, IActionFilter
    {
        public const string HeaderName = "ApiKey";

        public void OnActionExecuting(ActionExecutingContext context)
        {
            var key = context.HttpContext.Request.Headers[HeaderName].ToString();
            if (string.IsNullOrEmpty(Program.RestKey) || key != Program.RestKey)
            {
                context.Result = new ContentResult { Content = "Invalid API key", StatusCode = 401 };
            }
        }

        public void OnActionExecuted(ActionExecutedContext context)
        {
        }
    }
}
