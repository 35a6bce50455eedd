namespace Hi.MachiningProcs;

using System;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

/// <summary>
/// Blanket guard: rejects a request to any endpoint on a controller (or just one
/// action, depending on where it's applied) with 409 unless a project session is
/// open — skipping the check entirely when the endpoint is explicitly marked
/// <see cref="AllowNoActiveSessionAttribute"/>.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
public sealed class RequireActiveSessionAttribute : Attribute, IActionFilter
{
    const int status = StatusCodes.Status409Conflict;

    public void OnActionExecuting(ActionExecutingContext context) {
        // EndpointMetadata holds attributes from both the controller and the action, so an opt-out
        // on either level skips the check.
        if(context.ActionDescriptor.EndpointMetadata
                 .OfType<AllowNoActiveSessionAttribute>().Any()) {
            return;
        }
        var project = context.HttpContext.RequestServices
                              .GetService(typeof(LocalProjectService)) as LocalProjectService;
        // A missing LocalProjectService registration is treated the same as no open session, so
        // the request is refused rather than throwing.
        if(project?.SessionShell == null) {
            // Setting Result short-circuits the pipeline: the action never runs, and the body
            // carries the NoActiveSession payload with 409.
            context.Result = new ObjectResult(ApiActionResult.NoActiveSession())
                                 { StatusCode = status };
        }
    }

    /// <summary>
    /// Nothing to do after the action; the method exists only to satisfy IActionFilter.
    /// </summary>
    public void OnActionExecuted(ActionExecutedContext context) {
    }
}

/// <summary>
/// Blanket guard: rejects a request to any endpoint on a controller (or just
/// one action, depending on where it's applied) with 409 unless a machining
/// project is loaded — skipping the check entirely when the endpoint is
/// explicitly marked <see cref="AllowNoLoadedProjectAttribute"/>.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
public sealed class RequireLoadedProjectAttribute : Attribute, IActionFilter
{
    const int status = StatusCodes.Status409Conflict;

    public void OnActionExecuting(ActionExecutingContext context) {
        if(context.ActionDescriptor.EndpointMetadata
                 .OfType<AllowNoLoadedProjectAttribute>().Any()) {
            return;
        }
        var project = context.HttpContext.RequestServices
                              .GetService(typeof(LocalProjectService)) as LocalProjectService;
        // Only a null MachiningProject blocks the request; an open session is not required here.
        if(project?.MachiningProject == null) {
            context.Result = new ObjectResult(ApiActionResult.NoProjectLoaded())
                                 { StatusCode = status };
        }
    }

    public void OnActionExecuted(ActionExecutedContext context) {
    }
}
