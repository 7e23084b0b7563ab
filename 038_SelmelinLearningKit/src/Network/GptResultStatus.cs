/*
 * Outcome of a GPT grading call; Ok is another name for Success.
 */
using Selmelin.Learning.Kit.Network;

namespace Selmelin.Learning.Kit.Network;

public enum GptResultStatus
{
    Success,
    Timeout,
    Error,

    Ok = Success,
}
