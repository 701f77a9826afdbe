/*
 * Marks a class or method as not to be profiled. It applies once per target, is inherited, and
 * carries no data.
 */
using System;

namespace Mindscape.Elrolix4Net.Attributes;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
public sealed class DoNotProfileAttribute : Attribute;
