/*
 * Keeps one process-wide map from snapshot root paths to the roots they were taken from. It
 * translates any path below a registered snapshot root into the matching path under its origin.
 * Keys are normalized with GetSuffixedPathName on add and remove, and registering the same root
 * again replaces its origin.
 */
using System.Collections.Generic;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.IO
{
  public static class ShadowCopyLocations
  {
    private static readonly Dictionary<string, string> SHADOW_PATHS_TO_ORIGINS = new Dictionary<string, string>();

    public static void AddShadowCopy(string shadowPath, string rootPath)
    {
      ArgumentChecker.CheckNotNull(shadowPath, "path");
      ArgumentChecker.CheckNotNull(rootPath, "rootPath");

      shadowPath = shadowPath.GetSuffixedPathName();
      rootPath = rootPath.GetSuffixedPathName();

      if(SHADOW_PATHS_TO_ORIGINS.ContainsKey(shadowPath))
      {
        SHADOW_PATHS_TO_ORIGINS[shadowPath] = rootPath;
      }
      else
      {
        SHADOW_PATHS_TO_ORIGINS.Add(shadowPath, rootPath);
      }
    }

    public static void RemoveShadowCopy(string shadowPath)
    {
      ArgumentChecker.CheckNotNull(shadowPath, "path");

      shadowPath = shadowPath.GetSuffixedPathName();

      if(SHADOW_PATHS_TO_ORIGINS.ContainsKey(shadowPath))
      {
        SHADOW_PATHS_TO_ORIGINS.Remove(shadowPath);
      }
    }

    public static string GetOriginPathForShadowPath(string shadowPath)
      {
      bool unused;
      return GetOriginPathForShadowPath(shadowPath, out unused);
      }

    public static bool IsKnownShadowPath(string shadowPath)
      {
      bool isKnownShadowPath;
      GetOriginPathForShadowPath(shadowPath, out isKnownShadowPath);
      return isKnownShadowPath;
      }

    public static string GetOriginPathForShadowPath(string shadowPath, out bool isKnownShadowPath)
      {
      string origPath=shadowPath;
      // Walks up the parent paths until one is a registered key. Reaching an empty path or "/"
      // ends the search as unknown, and the input is then returned unchanged.
      while(shadowPath!=null && !SHADOW_PATHS_TO_ORIGINS.ContainsKey(shadowPath))
        {
        shadowPath=shadowPath.GetParentPath(true);
        if(string.IsNullOrEmpty(shadowPath) || shadowPath.GetCleanPathName().Equals("/"))
          {
          shadowPath=null;
          }
        }
      
      if(shadowPath==null)
        {
        isKnownShadowPath=false;
        return origPath;
        }
      isKnownShadowPath=true;
      // The matched prefix is cut off by its length and the remainder is joined to the origin. For
      // example, with root R mapped to origin O, R followed by "a\b.txt" becomes O combined with
      // "a\b.txt".
      string restSubPath=origPath.Substring(shadowPath.Length);
      return PathUtilities.CombinePaths(SHADOW_PATHS_TO_ORIGINS[shadowPath], restSubPath);
      }
    }
}
