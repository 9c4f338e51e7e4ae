/*
 * Declares a three-valued outcome type: Success, Error or Cancelled.
 */
namespace SudarHost
{
    public enum ProcessResult { Success, Error, Cancelled };
}
