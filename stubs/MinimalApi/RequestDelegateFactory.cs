// Stand-in for ASP.NET Core 6's RequestDelegateFactory: turns a route handler delegate into a 2.3
// RequestDelegate, binding its parameters the way minimal APIs infer them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Routing.Template;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Net.Http.Headers;

namespace Microsoft.AspNetCore.Builder
{
    internal static class RequestDelegateFactory
    {
        /// <summary>
        /// Parameters bind, in this order: HttpContext and HttpRequest; a string or a type with a static
        /// TryParse from the route value of that name if the template has one, else from the query;
        /// a registered service; else the JSON request body. A missing value for a parameter that is
        /// neither nullable nor defaulted, or one that does not parse, gives 400 without calling the
        /// handler; a body that is not JSON gives 415. The handler returns IResult, Task&lt;IResult&gt;, Task or void.
        /// </summary>
        public static RequestDelegate Create(Delegate handler, string template, IServiceProvider services)
        {
            var method = handler.Method;
            var routeNames = new HashSet<string>(
                TemplateParser.Parse(template).Parameters.Select(p => p.Name), StringComparer.OrdinalIgnoreCase);
            var isService = services.GetService<IServiceProviderIsService>();
            var nullability = new NullabilityInfoContext();

            ParameterInfo? bodyParameter = null;
            var binders = new List<Func<HttpContext, object?, (object? Value, bool Ok)>>();
            foreach (var parameter in method.GetParameters())
            {
                // Parameter attributes such as FromQuery, FromBody or FromServices are not read in
                // this stub, so the source is chosen by type alone; ASP.NET Core honours those
                // attributes and also binds types that have a static BindAsync.
                var type = parameter.ParameterType;
                var optional = IsOptional(parameter, nullability);
                // Only HttpContext and HttpRequest are special here; ASP.NET Core also binds
                // HttpResponse, ClaimsPrincipal and CancellationToken (to RequestAborted), which
                // in this stub fall through to the service or body branches.
                if (type == typeof(HttpContext))
                {
                    binders.Add((ctx, _) => (ctx, true));
                }
                else if (type == typeof(HttpRequest))
                {
                    binders.Add((ctx, _) => (ctx.Request, true));
                }
                else if (type == typeof(string) || FindTryParse(type) != null)
                {
                    binders.Add(CreateValueBinder(parameter, routeNames.Contains(parameter.Name), optional));
                }
                else if (isService != null && isService.IsService(type))
                {
                    binders.Add(optional
                        ? (ctx, _) => (ctx.RequestServices.GetService(type), true)
                        : (ctx, _) => (ctx.RequestServices.GetRequiredService(type), true));
                }
                else
                {
                    if (bodyParameter != null)
                    {
                        throw new InvalidOperationException(
                            $"Handler {method.Name} would read the body into both '{bodyParameter.Name}' and '{parameter.Name}'.");
                    }
                    bodyParameter = parameter;
                    binders.Add((_, body) => (body, body != null || optional));
                }
            }

            var invoke = CreateInvoker(handler, out var returnType);
            var taskResult = returnType.IsGenericType ? returnType.GetProperty("Result") : null;
            return async ctx =>
            {
                object? body = null;
                if (bodyParameter != null)
                {
                    int status;
                    (body, status) = await ReadBodyAsync(ctx, bodyParameter.ParameterType);
                    if (status != 0)
                    {
                        ctx.Response.StatusCode = status;
                        return;
                    }
                }

                var args = new object?[binders.Count];
                var failed = false;
                for (var i = 0; i < args.Length; i++)
                {
                    var (value, ok) = binders[i](ctx, body);
                    args[i] = value;
                    failed |= !ok;
                }
                if (failed)
                {
                    ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
                    return;
                }

                var returned = invoke(args);
                if (returned is Task task)
                {
                    await task;
                    returned = taskResult?.GetValue(task);
                }
                if (returned is IResult result)
                {
                    await result.ExecuteAsync(ctx);
                }
                else if (returnType != typeof(void) && returnType != typeof(Task))
                {
                    throw new InvalidOperationException($"The IResult returned by handler {method.Name} must be non-null.");
                }
            };
        }

        private static bool IsOptional(ParameterInfo parameter, NullabilityInfoContext nullability)
        {
            if (parameter.HasDefaultValue) return true;
            if (parameter.ParameterType.IsValueType) return Nullable.GetUnderlyingType(parameter.ParameterType) != null;
            return nullability.Create(parameter).ReadState != NullabilityState.NotNull;
        }

        // Route or query value for a string or a type with a static TryParse; numbers parse in the invariant culture.
        private static Func<HttpContext, object?, (object? Value, bool Ok)> CreateValueBinder(
            ParameterInfo parameter, bool fromRoute, bool optional)
        {
            var name = parameter.Name!;
            var type = Nullable.GetUnderlyingType(parameter.ParameterType) ?? parameter.ParameterType;
            var tryParse = FindTryParse(type);
            object? missing = parameter.HasDefaultValue ? parameter.DefaultValue
                : parameter.ParameterType.IsValueType ? Activator.CreateInstance(parameter.ParameterType) : null;
            return (ctx, _) =>
            {
                var raw = fromRoute ? ctx.GetRouteValue(name)?.ToString() : (string?)ctx.Request.Query[name];
                if (tryParse == null)
                {
                    return raw != null ? (raw, true) : (missing, optional);
                }
                if (string.IsNullOrEmpty(raw)) return (missing, optional);
                var parsed = tryParse(raw!);
                return parsed != null ? (parsed, true) : (missing, false);
            };
        }

        // A parser for types with a static TryParse(string, NumberStyles, IFormatProvider, out T) or
        // TryParse(string, out T); null if the type has neither. The parser returns null on failure.
        private static Func<string, object?>? FindTryParse(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            var byRef = type.MakeByRefType();
            var styles = type == typeof(float) || type == typeof(double) || type == typeof(decimal)
                ? NumberStyles.Float | NumberStyles.AllowThousands
                : NumberStyles.Integer;
            var withCulture = type.GetMethod("TryParse", BindingFlags.Public | BindingFlags.Static, null,
                new[] { typeof(string), typeof(NumberStyles), typeof(IFormatProvider), byRef }, null);
            if (withCulture != null && withCulture.ReturnType == typeof(bool))
            {
                return raw =>
                {
                    var args = new object?[] { raw, styles, CultureInfo.InvariantCulture, null };
                    return (bool)withCulture.Invoke(null, args)! ? args[3] : null;
                };
            }
            var plain = type.GetMethod("TryParse", BindingFlags.Public | BindingFlags.Static, null,
                new[] { typeof(string), byRef }, null);
            if (plain != null && plain.ReturnType == typeof(bool))
            {
                return raw =>
                {
                    var args = new object?[] { raw, null };
                    return (bool)plain.Invoke(null, args)! ? args[1] : null;
                };
            }
            return null;
        }

        // (value, 0) when read or when the request has no body; (null, 415) for a body that is not JSON,
        // (null, 400) for JSON that does not parse.
        private static async Task<(object? Value, int Status)> ReadBodyAsync(HttpContext ctx, Type type)
        {
            var request = ctx.Request;
            var hasBody = request.ContentLength > 0
                || (request.ContentLength == null && request.Headers.ContainsKey(HeaderNames.TransferEncoding));
            if (!hasBody) return (null, 0);

            if (!MediaTypeHeaderValue.TryParse(request.ContentType, out var mediaType)
                || !(mediaType.MediaType.Equals("application/json", StringComparison.OrdinalIgnoreCase)
                     || mediaType.Suffix.Equals("json", StringComparison.OrdinalIgnoreCase)))
            {
                return (null, StatusCodes.Status415UnsupportedMediaType);
            }

            try
            {
                return (await JsonSerializer.DeserializeAsync(request.Body, type, JsonHttpResult.Options, ctx.RequestAborted), 0);
            }
            catch (JsonException)
            {
                return (null, StatusCodes.Status400BadRequest);
            }
        }

        // Calls the handler with an argument array, without the TargetInvocationException wrapping of reflection.
        private static Func<object?[], object?> CreateInvoker(Delegate handler, out Type returnType)
        {
            var method = handler.Method;
            returnType = method.ReturnType;
            // Any other return type throws in this stub; ASP.NET Core also accepts ValueTask
            // forms, writes a returned string as plain text and serializes any other returned
            // object as JSON.
            if (returnType != typeof(void) && returnType != typeof(Task) && !typeof(IResult).IsAssignableFrom(returnType)
                && !(returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>)
                     && typeof(IResult).IsAssignableFrom(returnType.GetGenericArguments()[0])))
            {
                throw new NotSupportedException($"Handler {method.Name} returns {returnType}; IResult, Task<IResult>, Task or void are supported.");
            }

            var args = Expression.Parameter(typeof(object[]), "args");
            var call = Expression.Invoke(Expression.Constant(handler), method.GetParameters().Select((p, i) =>
                Expression.Convert(Expression.ArrayIndex(args, Expression.Constant(i)), p.ParameterType)));
            Expression body = returnType == typeof(void)
                ? Expression.Block(call, Expression.Constant(null))
                : Expression.Convert(call, typeof(object));
            return Expression.Lambda<Func<object?[], object?>>(body, args).Compile();
        }
    }
}
