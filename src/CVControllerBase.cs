using GALLANIX.WebServer.Handlers;
using GALLANIX.WebServer.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Globalization;
using System.Net;

namespace GALLANIX.WebServer
{
    public class CVControllerBase : ControllerBase
    {
        /// <summary>
        /// The session of the user whose Authtoken header the request carries.
        /// </summary>
        protected WebSessionInfo WebSessionInfo { get; }

        public CVControllerBase(IServiceProvider provider)
        {
            var request = provider.GetRequiredService<IHttpContextAccessor>().HttpContext.Request;
            WebSessionInfo = new WebSessionInfo(provider, request.Headers["Authtoken"]);
        }

        /// <summary>
        /// Reads the named value from the query string, else from the form, and converts it with
        /// the invariant culture. A missing or unconvertible value answers 400 Bad Request.
        /// </summary>
        protected T GetConvertParameter<T>(string name, string methodName)
        {
            string value = Request.Query[name];
            if (value == null && Request.HasFormContentType)
            {
                value = Request.Form[name];
            }
            try
            {
                if (value != null)
                {
                    return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
                }
            }
            catch (FormatException)
            {
            }
            catch (OverflowException)
            {
            }
            throw new HandlerException(HttpStatusCode.BadRequest,
                $"{methodName}: parameter {name} is missing or not a valid {typeof(T).Name}", 1);
        }
    }
}
