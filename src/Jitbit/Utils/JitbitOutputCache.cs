using System.Runtime.Caching;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Jitbit.Utils;

//very similar to https://github.com/OutputCaching/outputcaching.aspnetcore/blob/c40bb4db6af432da88656f2a7b28040c920f3282/src/OutputCaching.AspNetCore/OutputCacheAttribute.cs
public class JitbitOutputCache : ActionFilterAttribute
{
  public int Duration { get; set; }

  /// <summary>
  /// Joined with the hostname to form the cache prefix that ClearCacheForHostname clears.
  /// </summary>
  public string GroupName { get; set; } = "";

  protected virtual bool ShouldCache(HttpContext httpContext) => true;

  public override Task OnActionExecutionAsync(ActionExecutingContext filterContext, ActionExecutionDelegate next)
  {
    //Do not cache for x-http-method-override (Ie when Custom Method is POST and Method is GET)
    if (!ShouldCache(filterContext.HttpContext) || filterContext.HttpContext.Request.Method != HttpMethods.Get)
    {
      return next();
    }

    // Key is the full URL plus the smartphone flag and the signed-in user, so mobile and desktop renderings are cached
    // apart, and one user's answer is never replayed to another.
    var cachedContent = filterContext.HttpContext.Request.GetDisplayUrl() + WebHelpers.IsSmartphone(filterContext.HttpContext.Request) + filterContext.HttpContext.User.Identity?.Name;
    var hostname = filterContext.HttpContext.Request.Host.Value; //there may be more than 1 hostname even in cloud mode, so cache per hostname

    var cachedResponse = CacheUtils.Get<ContentWithStatusCode>(MemoryCache.Default, cachedContent, GroupName + hostname);

    if (cachedResponse != null)
    {
      // Only 200 responses replay their body; other codes replay just the status.
      if (cachedResponse.StatusCode == 200)
      {
        filterContext.Result = new ContentResult
        {
          Content = cachedResponse.Content,
          ContentType = cachedResponse.ContentType
        };
      }
      else
      {
        filterContext.Result = new StatusCodeResult(cachedResponse.StatusCode);
      }
      return Task.CompletedTask;
    }

    var cachingWriter = new MemoryStream();
    var originalWriter = filterContext.HttpContext.Response.Body;
    // The response is buffered in memory so its text can be stored and then copied to the real
    // body.
    filterContext.HttpContext.Response.Body = cachingWriter;

    Func<Task> OnFinishCallback = async () =>
    {
      // Just 2 separate threads may save the same cached 200 OK  asnwer:
      // question.aspx?reload=1 in one tab
      // question.aspx?reload=1  + Ctrl+Enter in another tab
      //two above should be 2 different questions, but if the date of answer is the same, they'll pull and save the same results

      var capturedText = System.Text.Encoding.UTF8.GetString(cachingWriter.GetBuffer(), 0, (int)cachingWriter.Length);
      cachingWriter.Position = 0;

      // Buffered bytes must reach the original stream before it is restored, or the client gets no
      // body.
      await cachingWriter.CopyToAsync(originalWriter);
      filterContext.HttpContext.Response.Body = originalWriter;

      //capture original response from after inner action is executed
      var content = new ContentWithStatusCode()
      {
        Content = capturedText,
        StatusCode = filterContext.HttpContext.Response.StatusCode,
        ContentType = filterContext.HttpContext.Response.ContentType
      };

      CacheUtils.Set(MemoryCache.Default, cachedContent, content, TimeSpan.FromSeconds(Duration), GroupName + hostname);

      return;
    };

    // Passed to OnResultExecutionAsync through HttpContext.Items; the private object key cannot
    // clash with other items.
    filterContext.HttpContext.Items[_childActionFilterFinishCallbackKey] = OnFinishCallback;

    return next();
  }

  public override Task OnResultExecutionAsync(ResultExecutingContext filterContext, ResultExecutionDelegate next)
  {
    var onFinishItem = filterContext.HttpContext.Items[_childActionFilterFinishCallbackKey];

    if (onFinishItem is Func<Task> onFinishCallback)
    {
      // The callback runs after the result has been written into the buffer, so the full body is
      // captured.
      return next().ContinueWith(_ =>
      {
        // Invoke callback
        return onFinishCallback();
      })
      .Unwrap();
    }
    return next();
  }

  public static void ClearCacheForHostname(string groupName, string hostName)
  {
    CacheUtils.ClearPrefix(MemoryCache.Default, groupName + hostName);
  }

  private static object _childActionFilterFinishCallbackKey = new object();

  public class ContentWithStatusCode
  {
    public int StatusCode { get; set; }
    public string Content { get; set; }
    public string ContentType { get; set; }
  }
}
