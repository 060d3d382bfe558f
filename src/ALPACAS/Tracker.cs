using System.Linq;
using System.Collections.Generic;


namespace GURU.Core.ALPACAS
{
  // This class implements an ALPACAS ACTOR tracker for cool kids.
  public class Tracker
  {
    // The group we're tracking. 
    public long GroupID;

    // When an update occurs, call this method.
    private PositionsUpdatedCallback RxCallback;

    // Our already-processed positions.
    public List<ALPACASPosition> Positions;

    // We'll expose the most recent sequence number so you don't have to fetch the whole set of 
    // tracks all the time.
    public long LastSequenceNumber;

    /// <summary>
    /// This tracker's own last set, pushed out again by UpdateGeometry.
    /// </summary>
    ALPACASPositionSet LastPositions;

    // Constructors.
    protected Tracker(long GroupID, PositionsUpdatedCallback Rx)
    {
      this.GroupID = GroupID;
      this.RxCallback = Rx;
      // The 10000 is only an initial capacity; the list grows beyond it.
      Positions = new List<ALPACASPosition>(10000);
    }

    public delegate void PositionsUpdatedCallback(ALPACASPositionSet tps);

    public void UpdatePositions(ALPACASPositionSet NewPositions)
    {
      // Check for no data.
      if (NewPositions == null) return;
      // A set with a null Positions array throws here.
      if (NewPositions.Positions.Length == 0) return;

      // Check for repeated data.
      while (NewPositions.Positions.Length > 0 && NewPositions.Positions[0].SequenceNumber <= LastSequenceNumber) NewPositions.Positions = NewPositions.Positions.Skip(1).ToArray();

      // Process new data.
      foreach (var p in NewPositions.Positions) Positions.Add(p);
      // Sorting by label, then time, then sequence number keeps each label's track in time order.
      Positions = Positions.OrderBy(x => x.LabelIndex).ThenBy(y => y.Time).ThenBy(z => z.SequenceNumber).ToList();

      // If we have a nonempty buffer, then let's do something with the data.
      if (Positions.Count > 0)
      {
        LastSequenceNumber = Positions.Select(x => x.SequenceNumber).Max();
        // The callback gets only the new batch, not the full history.
        if (RxCallback != null) RxCallback(NewPositions);
        // The first batch is kept by reference; later batches replace its Positions with the full
        // sorted history.
        if (LastPositions == null) LastPositions = NewPositions;
        else
        {
          LastPositions.Positions = Positions.ToArray();
          // TEnd is set one hour (3600) past the latest position time. The list is sorted by label
          // first, so its last entry need not be the latest.
          LastPositions.TEnd = LastPositions.Positions.Max(x => x.Time) + 3600;
        }
      }
    }

    public void UpdateGeometry()
    {
      // If we have an old update, push it out.
      // This is mostly relevant when we're trying to let people know we're updating a span that they already downloaded.
      if (LastPositions != null && RxCallback != null) RxCallback(LastPositions);
    }

    // The client maintains our list of active trackers.
    // I think ALPACASClient is globally accessible, but this might be a good step for the future.
    public static Tracker CreateTracker(long GroupID, PositionsUpdatedCallback Rx)
    {
      if (Client.ActiveTrackers.ContainsKey(GroupID))
      {
        // An existing tracker for this group is reused; its callback is replaced, not added to.
        Client.ActiveTrackers[GroupID].RxCallback = Rx;
        return Client.ActiveTrackers[GroupID];
      }

      Tracker tr = new Tracker(GroupID, Rx);
      Client.ActiveTrackers.Add(GroupID, tr);

      // Reset the last tracking check so we update more aggressively right now.
      Client.LastTrackingCheck = new System.DateTime(0);

      // Return the new or cached tracker.
      return tr;
    }
  }
}
