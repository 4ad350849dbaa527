using Ion.Framework;
using Ion.Framework.Service;
using Ion.Services.Core;

namespace Ion.Services.Analytics
{
  public class Interfaces
  {
  }
}
