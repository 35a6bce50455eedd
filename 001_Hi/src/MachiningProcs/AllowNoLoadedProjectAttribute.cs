/*
 * Marker attribute for methods, usable once per method, with no data.
 */
using System;
using Hi.Common.Messages;

namespace Hi.MachiningProcs;

[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
public sealed class AllowNoLoadedProjectAttribute : Attribute;
