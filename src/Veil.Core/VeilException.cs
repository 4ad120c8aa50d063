namespace Veil.Core;

/// <summary>A problem with a specific file that is routine and fails only that file.</summary>
public sealed class VeilException(string message) : Exception(message);
