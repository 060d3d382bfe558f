using System.Collections.Generic;
using System.Linq;

namespace GURU.Core.ALPACAS
{
  public class ALPACASGroupStyle
  {
    // Every ALPACAS position message contains a set of style fields.
    // These styles apply to the markers that are associated with the contained positions.
    // We currently recognize the style types as described in the video standard.
    // Any style fields not recognized by the parser are simply discarded.
    // In the future, we may widen the style fields to accommodate additional style fields. 
    // Position messages may also be labelled with a set of text strings.
    // The labels are part of the group, to accomodate for the localized encoding described in
    // the ALPACAS video standard.

    // Group ID: The identifier for the group of actors moving together.
    // This may be a flight, a ship, a carrier group, an exercised armor division, 
    // a training scenario, ... You make the call as to what constitutes a group.
    // Just try to use the same ID every time for the same group.
    public long GroupID;

    // The shape of the marker and color of the marker inRGBA format.
    // Shape is defined by the ALPACAS standard.
    // The four flat shapes are only available to glyphs and vector fields.
    public ALPACASShapeType Shape;
    public float MarkerSize;

    // The 8-bit foreground and background colors.
    public byte FG_R;
    public byte FG_G;
    public byte FG_B;
    public byte FG_A;
    public byte BG_R;
    public byte BG_G;
    public byte BG_B;
    public byte BG_A;

    // Our basic initializer.

    public ALPACASGroupStyle(long GroupID, ALPACASShapeType Shape, float MarkerSize,
      byte FG_R, byte FG_G, byte FG_B, byte FG_A,
      byte BG_R, byte BG_G, byte BG_B, byte BG_A)
    {
      this.GroupID = GroupID;
      this.Shape = Shape;
      this.MarkerSize = MarkerSize;
      this.FG_R = FG_R;
      this.FG_G = FG_G;
      this.FG_B = FG_B;
      this.FG_A = FG_A;
      this.BG_R = BG_R;
      this.BG_G = BG_G;
      this.BG_B = BG_B;
      this.BG_A = BG_A;
    }

    // The server's style record: three RGB triples. The first is the foreground, the second the
    // background, both opaque; the third has no field here.
    public ALPACASGroupStyle(long gid, ALPACASShapeType shape, float size,
      byte lc_r, byte lc_g, byte lc_b, byte mc_r, byte mc_g, byte mc_b,
      byte tc_r, byte tc_g, byte tc_b)
      : this(gid, shape, size, lc_r, lc_g, lc_b, 255, mc_r, mc_g, mc_b, 255)
    {
    }
  }

  public class ALPACASPositionSet
  {
    // Each position set contains the type is contains (WFO, ACTOR, etc).
    // To iterate through all of the positions contained, use the positions array
    // directly.
    // To iterate through each label, use index values contained in the positions fields.
    // To iterate through each kind of style, use the array index values in the positions.
    public ALPACASPositionType Type;

    public uint TBgn;
    public uint TEnd;

    public ALPACASGroupStyle[] Styles;
    public Dictionary<long, string[]> Labels;
    public ALPACASPosition[] Positions;

    // This only works for ACTORs and FLIGHTs.
    public ALPACASPositionSet GetGroup(long GroupID)
    {
      ALPACASPositionSet ps = new ALPACASPositionSet();
      var ids = Styles.Select(x => x.GroupID).ToList();
      int StyleIndex = ids.IndexOf(GroupID);
      // GroupID is looked up in Styles, and its index there is what each position's StyleIndex
      // must equal; an unknown ID throws instead of returning null.
      if (StyleIndex == -1) throw new System.Exception("Group not in position set.");

      ps.Type = this.Type;
      // Styles is copied in full, not filtered, so StyleIndex values in the returned positions
      // still point to the right entries.
      ps.Styles = this.Styles.ToArray();
      ps.Positions = this.Positions.Where(x => x.StyleIndex == StyleIndex).ToArray();
      // Labels is shared by reference, so changes made through the returned set are visible in
      // this one.
      ps.Labels = this.Labels;

      if (ps.Positions.Length > 0)
      {
        // TBgn and TEnd assume Positions is in time order: the first start and the last start plus
        // its Duration, e.g. Time 100 with Duration 20 as the last entry gives TEnd 120.
        ps.TBgn = ps.Positions[0].Time;
        ps.TEnd = ps.Positions[ps.Positions.Length - 1].Time + ps.Positions[ps.Positions.Length - 1].Duration;
      }
      else return null;

      return ps;
    }

    // Split this position set into many single-group position sets.
    public Dictionary<long, ALPACASPositionSet> Split()
    {
      Dictionary<long, ALPACASPositionSet> ret = new Dictionary<long, ALPACASPositionSet>();
      // If Styles holds the same GroupID twice, Add throws on the second.
      foreach (var x in Styles)
      {
        var tp = GetGroup(x.GroupID);
        // Groups with no positions are left out of the result.
        if (tp != null) ret.Add(x.GroupID, tp);
      }
      return ret;
    }
  }

  // This is able to represent everything from a lowly WFO icon to a multi-vector sensor-observation-model
  // on an actor in ALPACAS.
  public class ALPACASPosition
  {
    // Human-readable strings that are aliased by the label index value.
    public string Label;
    // Optional, default is blank or it works: EXPERIMENTAL.
    public string ShortLabel;

    // Monotonically increasing sequence number across all ALPACAS APIs.
    public long SequenceNumber;

    // The index of the human-readable label from the groups label collection.
    public long LabelIndex;
    // The index of the group style from the group style collection.
    public int StyleIndex;

    // Position in a cool coordinate system.
    public double Latitude;
    public double Longitude;
    public float Altitude;

    // Timing for this position.
    public uint Time;
    public uint Duration;

    // Motion, if reported.
    public double Spd = double.NegativeInfinity;
    public double Hdg = double.NegativeInfinity;

    // Weather, if reported.
    public float WindSpd = float.NegativeInfinity;
    public float WindDir = float.NegativeInfinity;
    public float RH = float.NegativeInfinity;
    public float P = float.NegativeInfinity;
    public float T = float.NegativeInfinity;
    public float ThetaE = float.NegativeInfinity;
    public float ThetaV = float.NegativeInfinity;


    // Our basic, required initializer.
    public ALPACASPosition(long SequenceNumber, long LabelIndex, int StyleIndex,
      double Latitude, double Longitude, float Altitude, uint Time, uint Duration)
    {
      this.SequenceNumber = SequenceNumber;
      this.LabelIndex = LabelIndex;
      this.StyleIndex = StyleIndex;
      this.Latitude = Latitude;
      this.Longitude = Longitude;
      this.Altitude = Altitude;
      this.Time = Time;
      this.Duration = Duration;
    }
  }
}
