// Stand-in for ASP.NET Core 6+'s IResult, Results and the Microsoft.AspNetCore.Http.HttpResults types
// they return, written over the 2.3 HttpResponse. JSON uses System.Text.Json's web defaults (camelCase).
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http.HttpResults;

namespace Microsoft.AspNetCore.Http
{
    /// <summary>The outcome of a route handler, written to the response after the handler returns.</summary>
    public interface IResult
    {
        Task ExecuteAsync(HttpContext httpContext);
    }

    public static class Results
    {
        public static IResult Content(string content, string? contentType = null) => new ContentHttpResult(content, contentType);

        /// <summary>302 Found to <paramref name="url"/>.</summary>
        public static IResult Redirect(string url) => new RedirectHttpResult(url);

        public static IResult Ok(object? value = null) => new JsonHttpResult(value, StatusCodes.Status200OK);

        public static IResult BadRequest(object? error = null) => new JsonHttpResult(error, StatusCodes.Status400BadRequest);

        public static IResult NotFound(object? value = null) => new JsonHttpResult(value, StatusCodes.Status404NotFound);

        public static IResult Unauthorized() => new StatusCodeHttpResult(StatusCodes.Status401Unauthorized);

        public static IResult StatusCode(int statusCode) => new StatusCodeHttpResult(statusCode);

        public static IResult File(byte[] fileContents, string? contentType = null) => new FileContentHttpResult(fileContents, contentType);
    }
}

namespace Microsoft.AspNetCore.Http.HttpResults
{
    /// <summary>Writes its value as JSON with the given status code; a null value writes no body.</summary>
    public sealed class JsonHttpResult : IResult
    {
        /// <summary>
        /// Every result serializes with these fixed web defaults, unlike ASP.NET Core, which uses
        /// the JSON options configured in the app's services.
        /// </summary>
        internal static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

        private readonly object? _value;
        private readonly int _statusCode;

        internal JsonHttpResult(object? value, int statusCode)
        {
            _value = value;
            _statusCode = statusCode;
        }

        public Task ExecuteAsync(HttpContext httpContext)
        {
            httpContext.Response.StatusCode = _statusCode;
            if (_value == null) return Task.CompletedTask;
            httpContext.Response.ContentType = "application/json; charset=utf-8";
            return JsonSerializer.SerializeAsync(httpContext.Response.Body, _value, _value.GetType(), Options, httpContext.RequestAborted);
        }
    }

    public sealed class StatusCodeHttpResult : IResult
    {
        private readonly int _statusCode;

        internal StatusCodeHttpResult(int statusCode) => _statusCode = statusCode;

        public Task ExecuteAsync(HttpContext httpContext)
        {
            httpContext.Response.StatusCode = _statusCode;
            return Task.CompletedTask;
        }
    }

    /// <summary>Writes a string in UTF-8; the content type defaults to text/plain.</summary>
    public sealed class ContentHttpResult : IResult
    {
        private readonly string _content;
        private readonly string? _contentType;

        internal ContentHttpResult(string content, string? contentType)
        {
            _content = content;
            _contentType = contentType;
        }

        public Task ExecuteAsync(HttpContext httpContext)
        {
            var bytes = Encoding.UTF8.GetBytes(_content ?? "");
            httpContext.Response.ContentType = _contentType ?? "text/plain; charset=utf-8";
            httpContext.Response.ContentLength = bytes.Length;
            return httpContext.Response.Body.WriteAsync(bytes, 0, bytes.Length, httpContext.RequestAborted);
        }
    }

    public sealed class RedirectHttpResult : IResult
    {
        private readonly string _url;

        internal RedirectHttpResult(string url) => _url = url;

        public Task ExecuteAsync(HttpContext httpContext)
        {
            httpContext.Response.Redirect(_url);
            return Task.CompletedTask;
        }
    }

    public sealed class FileContentHttpResult : IResult
    {
        private readonly byte[] _contents;
        private readonly string _contentType;

        internal FileContentHttpResult(byte[] fileContents, string? contentType)
        {
            _contents = fileContents;
            _contentType = contentType ?? "application/octet-stream";
        }

        public Task ExecuteAsync(HttpContext httpContext)
        {
            httpContext.Response.ContentType = _contentType;
            httpContext.Response.ContentLength = _contents.Length;
            return httpContext.Response.Body.WriteAsync(_contents, 0, _contents.Length, httpContext.RequestAborted);
        }
    }
}
