/*
 * Immutable records hold placement values for panels, a transition between two panels, a scaled
 * box and a light. Panel and Transition turn themselves into string-keyed dictionaries whose keys
 * come from Strings methods, and a Transition nests the dictionaries of both its panels.
 */
#nullable disable annotations
#nullable disable warnings

using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Catalog
{
  using Resources;

  using System.Linq;
  using System.Runtime.CompilerServices;
  using System.Collections.Generic;
  using System.Diagnostics.CodeAnalysis;

  internal sealed record Panel
  (
    string Anchor,                   // 0
    double Line,                     // 1
    double Head,                     // 2
    double? Below,                   // 3
    double? ShoulderMax,             // 4
    double BottomMin,                // 5
    double MaxScale,                 // 6
    double? Clip,                    // 7
    string FrontImage                // 8
  )
  {
    /// <summary>
    /// Nullable fields such as Below, ShoulderMax and Clip go into the map as null entries when
    /// unset; FrontImage is not written.
    /// </summary>
    internal object ToDictionary()
    {
      return new Dictionary<string, object>
      {
        [Strings.IM()] = Anchor,
        [Strings.Im()] = Line,
        [Strings.IN()] = Head,
        [Strings.In()] = Below,
        [Strings.IO()] = ShoulderMax,
        [Strings.Io()] = BottomMin,
        [Strings.IP()] = MaxScale,
        [Strings.Ip()] = Clip
      };
    }
  }

  internal readonly record struct HeadBounds
  (
    double HeadTop,                   // 0
    double MaxScale                 // 1
  );

  internal sealed record Transition
  (
    double Enter,                    // 0
    double Exit,                     // 1
    Panel Tree,                      // 2
    Panel Hedge,                     // 3
    string Signal = "navel",         // 4
    string Start = "near",           // 5
    string MoveBehind = "near"       // 6
  )
  {
    /// <summary>
    /// Enter, Exit and Signal are grouped into one anonymous object under a single key, while Tree
    /// and Hedge each become a nested dictionary, so both must be non-null or this throws.
    /// </summary>
    internal object ToDictionary()
    {
      return new Dictionary<string, object>
      {
        [Strings.Iu()] = new { Enter, Exit, Signal },
        [Strings.Hu()] = Tree.ToDictionary(),
        [Strings.HU()] = Hedge.ToDictionary(),
        [Strings.dy()] = Start,
        [Strings.IV()] = MoveBehind
      };
    }
  }

  internal readonly record struct BoxSize
  (
    double Scale,                            // 0
    double X,                                // 1
    double Bottom                            // 2
  )
  {
    /// <summary>
    /// Returns (left, top, width, height), with X as the centre fraction and Bottom as the
    /// bottom-edge fraction; for Scale 0.5, X 0.5, Bottom 1 in 200 by 100 this gives (50, 50, 100,
    /// 50).
    /// </summary>
    public (double, double, double, double) GetRect(double width, double height)
    {
      return (X * width - Scale * width / 2d, Bottom * height - Scale * height, Scale * width, Scale * height);
    }
  }

  internal sealed record Light
  (
    double[] Dir,                    // 0
    double[] Color,                  // 1
    double? Intensity                // 2
  );
}
