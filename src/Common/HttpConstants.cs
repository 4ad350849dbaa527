/*
 * Holds two fixed lowercase strings as constants, so every place that uses them shares one
 * spelling.
 */
namespace Ion.Services.Analytics.Common
{
  public static class HttpConstants
  {
    public const string HttpAnalyticMotionEvent = "analyticmotion";
    public const string HttpAnalyticObjectDetectionEvent = "analyticobjectdetection";
  }
}
