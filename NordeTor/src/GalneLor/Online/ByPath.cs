using System.Collections;
using System.Collections.Generic;

namespace GalneLor.Online {
  /// <summary>
  /// Class ByPath. Describes the way of sorting directory entries in the container.
  /// </summary>
  public class ByPath : IComparer<DirEntry> {
    // case in-sensitive path sort
    private CaseInsensitiveComparer caseiComp = new CaseInsensitiveComparer();

    private string GetPath(DirEntry x) {
      var n = x.path.LastIndexOf('\\');
      // One trailing backslash is dropped, except at index 0, so "A\\B\\" and "A\\B" compare
      // equal.
      if (n > 0 && x.path.Length == n + 1) {
        return x.path.Substring(0, n);
      }
      else {
        return x.path;
      }
    }

    public int Compare(DirEntry x, DirEntry y) {
      var left = GetPath(x);
      var right = GetPath(y);
      return caseiComp.Compare(left, right);
    }
  }
}
