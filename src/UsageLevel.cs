/*
 * Three usage grades, Normal, Warning and Critical, valued 0, 1 and 2.
 */
namespace MeetingCopilot.Core;

public enum UsageLevel {
  Normal,
  Warning,
  Critical
}
