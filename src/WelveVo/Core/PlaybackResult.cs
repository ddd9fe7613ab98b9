/*
 * Immutable value holding a success flag, message, target process and scope flag.
 */
namespace WelveVo.Core;

public sealed record PlaybackResult(bool Success, string Message, string TargetProcess, bool OutOfScope = false);
