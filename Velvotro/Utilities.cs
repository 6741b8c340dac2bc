using System;
using System.Drawing;
using System.Net;
using System.Text;

namespace Velvotro {
  public static class Utilities {
    /// <summary>
    /// GETs the url with Basic authentication (none when login is null) and returns the body;
    /// throws on any failure.
    /// </summary>
    public static string MakeGet(string url, string login, string password) {
      using(WebClient client = new WebClient()) {
        client.Encoding = Encoding.UTF8;
        if(login != null) {
          client.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(login + ":" + password));
        }
        return client.DownloadString(url);
      }
    }

    /// <summary>
    /// WPF units (1/96 inch) to the screen's pixels.
    /// </summary>
    public static void TransformToPixels(double unitX, double unitY, out int pixelX, out int pixelY) {
      using(Graphics g = Graphics.FromHwnd(IntPtr.Zero)) {
        pixelX = (int)Math.Round(g.DpiX / 96.0 * unitX);
        pixelY = (int)Math.Round(g.DpiY / 96.0 * unitY);
      }
    }

    /// <summary>
    /// The screen's pixels to WPF units (1/96 inch).
    /// </summary>
    public static void TransformToPoints(int pixelX, int pixelY, out double unitX, out double unitY) {
      using(Graphics g = Graphics.FromHwnd(IntPtr.Zero)) {
        unitX = pixelX * 96.0 / g.DpiX;
        unitY = pixelY * 96.0 / g.DpiY;
      }
    }
  }
}
