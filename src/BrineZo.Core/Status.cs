/*
 * Defines an immutable value type that pairs two optional Status results.
 */
namespace BrineZo.Core;

/// <summary>
/// Either field may be null, and equality compares both fields.
/// </summary>
public readonly record struct CombineResult(Status? Auto, Status? WithoutCamera);
