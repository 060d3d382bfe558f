/*
 * Holds the tracking data model and routes received positions to per-group trackers. A decoded
 * ALPACASPositionSet carries group styles, a label table and flat positions whose StyleIndex
 * points into Styles. Split turns it into one set per group ID through GetGroup. Each Tracker,
 * registered in Client.ActiveTrackers by CreateTracker, merges its group's new positions into a
 * sorted history and hands them to its callback. UpdateGeometry re-sends the merged set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GURU.Core.ALPACAS
{
	/// <summary>
	/// Drawing style for one group: marker shape and size, plus foreground and background RGBA
	/// colour bytes.
	/// </summary>
	public class ALPACASGroupStyle
	{
		public long GroupID;
		public ALPACASShapeType Shape;
		public Single MarkerSize;
		public Byte FG_R;
		public Byte FG_G;
		public Byte FG_B;
		public Byte FG_A;
		public Byte BG_R;
		public Byte BG_G;
		public Byte BG_B;
		public Byte BG_A;

		public ALPACASGroupStyle(long GroupID, ALPACASShapeType Shape, Single MarkerSize, Byte FG_R, Byte FG_G, Byte FG_B, Byte FG_A, Byte BG_R, Byte BG_G, Byte BG_B, Byte BG_A)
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
	}

	/// <summary>
	/// Time span, styles, labels and positions decoded from one tracking reply, or one group's
	/// share of it after GetGroup.
	/// </summary>
	public class ALPACASPositionSet
	{
		public ALPACASPositionType Type;
		public UInt32 TBgn;
		public UInt32 TEnd;

		public ALPACASGroupStyle[] Styles;
		public Dictionary<Int64, String[]> Labels;
		public ALPACASPosition[] Positions;

		/// <summary>
		/// Builds the subset for one group, found by its position in Styles rather than by ID on
		/// each position. Throws if the ID is not in Styles and returns null if the group has no
		/// positions.
		/// </summary>
		public ALPACASPositionSet GetGroup(Int64 GroupID)
		{
			ALPACASPositionSet Retval = new ALPACASPositionSet();

			// Only the first style with this GroupID counts; positions whose StyleIndex points at
			// a later duplicate are left out.
			Int32 StyleIndex = Styles.Select(x => x.GroupID).ToList().IndexOf(GroupID);

			//only include this group if it exists.
			if (StyleIndex == -1)
			{
				throw new Exception("Group not in position set.");
			}

			Retval.Type = this.Type;
			// The whole style array is copied, not just this group's entry, so each kept
			// position's StyleIndex still points at its own style.
			Retval.Styles = this.Styles.ToArray();
			Retval.Positions = this.Positions.Where(x => x.StyleIndex == StyleIndex).ToArray();
			// The label dictionary is shared with the source set, not copied.
			Retval.Labels = Labels;

			// TBgn and TEnd come from the first and last positions as ordered in the reply. For a
			// last position at Time 1000 with Duration 60, TEnd is 1060.
			if (Retval.Positions.Length != 0)
			{
				Retval.TBgn = Retval.Positions[0].Time;
				Retval.TEnd = Retval.Positions[Retval.Positions.Length - 1].Time + Retval.Positions[Retval.Positions.Length - 1].Duration;
				return Retval;
			}

			return null;
		}
		
		/// <summary>
		/// Returns one set per group that has positions, keyed by GroupID. A GroupID listed twice
		/// in Styles makes Add throw on the second entry.
		/// </summary>
		public Dictionary<Int64, ALPACASPositionSet> Split()
		{
			Dictionary<Int64, ALPACASPositionSet> Retval = new Dictionary<Int64, ALPACASPositionSet>();

			foreach(var lStyle in Styles)
			{
				var lSet = GetGroup(lStyle.GroupID);
				if (lSet != null)
				{
					Retval.Add(lStyle.GroupID, lSet);
				}
			}
			return Retval;
		}
	}

	/// <summary>
	/// One reported location. Label and ShortLabel are filled after construction from the set's
	/// label table.
	/// </summary>
	public class ALPACASPosition
	{
		public String Label;
		public String ShortLabel;
		public Int64 SequenceNumber;
		public Int64 LabelIndex;
		public Int32 StyleIndex;

		public Double Latitude;
		public Double Longitude;
		public Single Altitude;
		public UInt32 Time;
		public UInt32 Duration;

		/// <summary>
		/// The optional measurements start at negative infinity and the constructor leaves them
		/// there, so a value never set can be told from a real zero.
		/// </summary>
		public Double Spd = Double.NegativeInfinity;
		public Double Hdg = Double.NegativeInfinity;
		public Single WindSpd = Single.NegativeInfinity;
		public Single WindDir = Single.NegativeInfinity;
		public Single RH = Single.NegativeInfinity;
		public Single P = Single.NegativeInfinity;
		public Single T = Single.NegativeInfinity;
		public Single ThetaE = Single.NegativeInfinity;
		public Single ThetaV = Single.NegativeInfinity;

		public ALPACASPosition(Int64 SequenceNumber, Int64 LabelIndex, Int32 StyleIndex, Double Latitude, Double Longitude, Single Altitude, UInt32 Time, UInt32 Duration)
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

	/// <summary>
	/// Keeps the merged position history for one tracking group and forwards updates to an optional
	/// callback.
	/// </summary>
	public class Tracker
	{
		public delegate void PositionsUpdatedCallback(ALPACASPositionSet tps);
		public Int64 GroupID;
		private PositionsUpdatedCallback RxCallback;

		public List<ALPACASPosition> Positions;

		/// <summary>
		/// Highest sequence number merged so far. UpdatePositions drops leading incoming positions
		/// at or below it.
		/// </summary>
		public Int64 LastSequenceNumber;
		/// <summary>
		/// This tracker's own last set, pushed out again by UpdateGeometry.
		/// </summary>
		ALPACASPositionSet LastPositions = null;
		/// <summary>
		/// Protected, so instances come from CreateTracker, which also registers them in
		/// Client.ActiveTrackers.
		/// </summary>
		protected Tracker(Int64 GroupID, PositionsUpdatedCallback Rx)
		{
			this.GroupID = GroupID;
			RxCallback = Rx;

			Positions = new List<ALPACASPosition>(10000);
		}

		/// <summary>
		/// Null or empty input is ignored. Otherwise leading repeats are trimmed, the rest is
		/// appended and re-sorted, and the callback receives only the trimmed new set, even if
		/// trimming left it empty.
		/// </summary>
		public void UpdatePositions(ALPACASPositionSet NewPositions)
		{
			if (NewPositions == null) return;
			if (NewPositions.Positions.Length == 0) return;

			// Only leading positions up to the last seen sequence number are dropped. An equal
			// number repeats the last position, and older ones after the first newer one stay.
			while (NewPositions.Positions.Length != 0 && NewPositions.Positions[0].SequenceNumber <= LastSequenceNumber)
			{
				// For LastSequenceNumber 5 and incoming sequence numbers 4, 5, 7, 3, the loop
				// drops 4 and 5 and keeps 7 and 3.
				NewPositions.Positions = NewPositions.Positions.Skip(1).ToArray();
			}

			foreach (var lPos in NewPositions.Positions)
			{
				Positions.Add(lPos);
			}
			
			// Sorts by label, then time, then sequence number, so each label's track is contiguous
			// and in time order.
			Positions = Positions.OrderBy(x => x.LabelIndex).ThenBy(y => y.Time).ThenBy(z => z.SequenceNumber).ToList();

			if (Positions.Count > 0)
			{
				// Max is taken over the whole history, so an out-of-order older number kept above
				// cannot lower it.
				LastSequenceNumber = Positions.Select(x => x.SequenceNumber).Max();

				if (RxCallback != null)
				{
					RxCallback(NewPositions);
				}

				// On the first update LastPositions keeps the set just passed to the callback.
				// Later updates overwrite that same object's Positions with the full sorted
				// history.
				if (LastPositions == null)
				{
					LastPositions = NewPositions;
				}
				else
				{
					LastPositions.Positions = Positions.ToArray();
					// For a latest Time of 5000, TEnd becomes 8600.
					LastPositions.TEnd = LastPositions.Positions.Max(x => x.Time) + 3600; //add a full hour past the latest time
				}
			}
		}

		/// <summary>
		/// Re-sends the merged set from LastPositions. It does nothing before the first non-empty
		/// update or when no callback is set.
		/// </summary>
		public void UpdateGeometry()
		{
			if (LastPositions != null)
			{
				if (RxCallback != null)
				{
					RxCallback(LastPositions);
				}
			}
		}

		/// <summary>
		/// Returns the registered tracker for the group with its callback replaced, keeping its
		/// history. Passing null detaches the callback.
		/// </summary>
		public static Tracker CreateTracker(Int64 GroupID, PositionsUpdatedCallback Rx)
		{
			if (Client.ActiveTrackers.ContainsKey(GroupID))
			{
				Client.ActiveTrackers[GroupID].RxCallback = Rx;
				return Client.ActiveTrackers[GroupID];
			}
			else
			{
				Tracker lTrack = new Tracker(GroupID, Rx);
				Client.ActiveTrackers.Add(GroupID, lTrack);

				// Tick zero makes Client.PollTracking see its interval as elapsed and poll on its
				// next 50 ms tick.
				Client.LastTrackingCheck = new DateTime(0);

				return lTrack;
			}
		}
	}
}
