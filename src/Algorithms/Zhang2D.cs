/*
 * Dealiases radial velocity rays gate by gate. A gate's value is shifted by multiples of twice the
 * Nyquist velocity until it agrees with a reference averaged from nearby confident gates. Each
 * gate's state is a ProcessingFlag stored as a float in a parallel VDA array, and a missing
 * velocity is negative infinity or NaN. ProcessInitialRay seeds a ray and its neighbours from one
 * reference velocity. ProcessRayFirstPass checks gates against earlier rays and grows confident
 * runs radially from candidate gates. ProcessRayMultipass revisits the remaining gates using
 * earlier and later rays, confidence scores and radial references.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GURU.Core.Algorithms
{
	public static class Zhang2D
	{
		/// <summary>
		/// Stored in VDA as floats and compared after casting the enum to int. The reference
		/// helpers accept only HighConfidence and FPAzimuthal.
		/// </summary>
		public enum ProcessingFlag
		{
			Missing = -1,
			Unprocessed = 0,
			FPAzimuthal = 10,
			HighConfidence = 11,
			LCAzimuthal = 20,
			LCRadial = 30,
		}

		/// <summary>
		/// Leaves Velocity unchanged unless it differs from Reference by more than Threshold times
		/// Nyquist. It then tries shifts of ±2 and ±4 Nyquist, accepting one only if it lands
		/// within half that threshold. With Nyquist 10, Reference 15 and Velocity -4, the gap of 19
		/// exceeds 8, so the fold-out value 16 is tried; it is 1 away, under 4, so the method
		/// returns 16.
		/// </summary>
		public static Single GetBestFold(Single Reference, Single Velocity, Single Nyquist, Single Threshold = 0.8f)
		{
			if (Math.Abs(Velocity - Reference) > (Threshold * Nyquist))
			{
				Single LowestDifference = Math.Abs(Velocity - Reference);
				Int32 BestFold = 0;

				// The outward fold is tried before the inward one, so the inward fold is never
				// checked when the outward one qualifies.
				for (Int16 Fold = 1; Fold < 3; Fold++)
				{
					Single FoldOut = Velocity + (Fold * 2 * Nyquist);
					Single FoldIn = Velocity + (Fold * -1 * 2 * Nyquist);

					Int16 FoldAttempts = 0;

					Single DifferenceOut = Math.Abs(FoldOut - Reference);
					if (DifferenceOut < LowestDifference && DifferenceOut < 0.5 * Threshold * Nyquist)
					{
						LowestDifference = DifferenceOut;
						BestFold = Fold;
					}
					else
					{
						FoldAttempts += 1;

						Single DifferenceIn = Math.Abs(FoldIn - Reference);
						if (DifferenceIn < LowestDifference && DifferenceIn < 0.5 * Threshold * Nyquist)
						{
							LowestDifference = DifferenceIn;
							BestFold = Fold * -1;
						}
						else
						{
							FoldAttempts += 1;
						}
					}

					// A qualifying fold ends the search; fold 2 is tried only if fold 1 failed in
					// both directions.
					if (FoldAttempts < 2)
					{
						break; //break the fold loop
					}
				}

				// BestFold stays 0 when no fold qualified, which returns Velocity unchanged.
				Velocity = Velocity + 2 * BestFold * Nyquist; //update fold to best fold, if found.
			}

			return Velocity;
		}

		/// <summary>
		/// Folds every present gate of the seed ray against Vr and marks it HighConfidence. Each
		/// neighbour ray gate is then compared with the seed ray's folded value at the same gate.
		/// </summary>
		public static void ProcessInitialRay(Single[] VEL, Single[] VDA, Single[][] NeighborVEL, Single[][] NeighborVDA, Single Nyquist, Single Vr)
		{
			for (int g = 0; g < VEL.Length; g++)
			{
				if (Single.IsNegativeInfinity(VEL[g]) || Single.IsNaN(VEL[g]))
				{
					VDA[g] = (int)Zhang2D.ProcessingFlag.Missing;
				}
				else
				{
					VEL[g] = GetBestFold(Vr, VEL[g], Nyquist);
					VDA[g] = (int)Zhang2D.ProcessingFlag.HighConfidence; //the ray primitive is high-confidence already, do no processing.
				}
			}

			for (int i = 0; i < NeighborVEL.Length; i++)
			{
				var lArr = NeighborVEL[i];
				for (int g = 0; g < VEL.Length; g++)
				{
					// Missingness comes from the seed ray's gate, not from the neighbour's own
					// value.
					if (Single.IsNegativeInfinity(VEL[g]) || Single.IsNaN(VEL[g]))
					{
						NeighborVDA[i][g] = (int)Zhang2D.ProcessingFlag.Missing; //leave the missingness
					}
					else
					{
						if (VDA[g] == (int)Zhang2D.ProcessingFlag.Missing || VDA[g] == (int)Zhang2D.ProcessingFlag.Unprocessed)
						{
							NeighborVDA[i][g] = (int)Zhang2D.ProcessingFlag.Unprocessed;
						}
						else
						{
							Vr = VEL[g];

							// A neighbour gate becomes HighConfidence only if it is within 0.8
							// Nyquist of the seed gate. Otherwise it is left Unprocessed for later
							// passes.
							if (VDA[g] == (int)Zhang2D.ProcessingFlag.HighConfidence && Math.Abs(lArr[g] - Vr) < (Nyquist * 0.8)) //if we have high confidence and the two are similar
							{
								lArr[g] = GetBestFold(Vr, lArr[g], Nyquist);
								NeighborVDA[i][g] = (int)Zhang2D.ProcessingFlag.HighConfidence;
							}
							else
							{
								NeighborVDA[i][g] = (int)Zhang2D.ProcessingFlag.Unprocessed;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Runs in two stages. First every present gate not already FPAzimuthal is checked against
		/// earlier rays. Then confident runs grow outward in both directions from candidate gates,
		/// folding and promoting each gate that matches its radial reference.
		/// </summary>
		public static void ProcessRayFirstPass(Int32 r, Single[] VEL, Single[] VDA, Single[][] PrvVEL, Single[][] PrvVDA, Single Nyquist, Single GateSize, Int32 M_Azimuthal = 0, Int32 M_Radial = 0)
		{
			Single BlindThreshold = 0.8f;
			float Reference;
			int i;

			#region High Confidence Identification
			for (int g = 0; g < VEL.Length; g++)
			{
				if (Single.IsNegativeInfinity(VEL[g]) || Single.IsNaN(VEL[g]))
				{
					VDA[g] = (int)Zhang2D.ProcessingFlag.Missing;
				}
				else if (VDA[g] != (int)Zhang2D.ProcessingFlag.FPAzimuthal)
				{
					// Needs at least M_Azimuthal + 3 earlier rays, because the helper reads rays
					// i, i+1 and i+2 for i up to M_Azimuthal.
					Reference = GetFirstPassAzimuthalReferenceVelocity(PrvVEL, PrvVDA, g, M_Azimuthal, BlindThreshold * Nyquist);

					if (!Single.IsNegativeInfinity(Reference) && Math.Abs(Reference - VEL[g]) < (BlindThreshold * Nyquist))
					{
						//good match, update state
						//move on.
						VDA[g] = (int)Zhang2D.ProcessingFlag.FPAzimuthal;
					}
					else
					{
						VDA[g] = (int)Zhang2D.ProcessingFlag.Unprocessed;
					}
				}
			}
			#endregion
			#region High Confidence Propagation on Candidates
			int InRadialSearch = 2;
			// Candidates come back in descending gate order.
			List<int> InitialGateCandidates = GetFirstPassInitialGateCandidates(VEL, VDA, PrvVEL, PrvVDA, GateSize, BlindThreshold * Nyquist);
			int LowestGate = VEL.Length;
			foreach (var lCandidate in InitialGateCandidates)
			{
				// Starts two gates from the candidate. The candidate test requires two confident
				// gates on each side, so the first reference, built from gates c+1, c and c-1, is
				// available.
				for (i = lCandidate + InRadialSearch; i < VEL.Length; i += 1)
				{
					// Stops at a gate already HighConfidence or Missing, or at the first mismatch,
					// leaving the rest for later passes.
					if (VDA[i] == (int)Zhang2D.ProcessingFlag.HighConfidence || VDA[i] == (int)Zhang2D.ProcessingFlag.Missing) break;

					// Direction -1 builds the reference from the three gates below i, which
					// include any just confirmed.
					Reference = GetFirstPassRadialReferenceVelocity(VEL, VDA, i, -1, M_Radial, BlindThreshold * Nyquist);

					if (!Single.IsNegativeInfinity(Reference) && Math.Abs(VEL[i] - Reference) < (BlindThreshold * Nyquist))
					{
						//good match, update state
						//move on.
						VEL[i] = GetBestFold(Reference, VEL[i], Nyquist);
						VDA[i] = (int)Zhang2D.ProcessingFlag.HighConfidence;
					}
					else
					{
						VDA[i] = (int)Zhang2D.ProcessingFlag.Unprocessed;
						break;
					}
				}

				// Mirror walk toward gate 0, taking references from the three gates above i.
				for (i = lCandidate - InRadialSearch; i >= 0; i -= 1)
				{
					if (i < LowestGate) LowestGate = i;

					if (VDA[i] == (int)Zhang2D.ProcessingFlag.Missing || VDA[i] == (int)Zhang2D.ProcessingFlag.HighConfidence) break;

					Reference = GetFirstPassRadialReferenceVelocity(VEL, VDA, i, 1, M_Radial, BlindThreshold * Nyquist);

					if (!Single.IsNegativeInfinity(Reference) && Math.Abs(VEL[i] - Reference) < (BlindThreshold * Nyquist))
					{
						//good match, update state
						//move on.
						VEL[i] = GetBestFold(Reference, VEL[i], Nyquist);
						VDA[i] = (int)Zhang2D.ProcessingFlag.HighConfidence;
					}
					else
					{
						VDA[i] = (int)Zhang2D.ProcessingFlag.Unprocessed;
						break;
					}
				}
			}
			#endregion

		}

		/// <summary>
		/// Later pass over gates not yet HighConfidence, in three stages. First an azimuthal check
		/// against previous rays (following rays if none qualify), then a radial spread from the
		/// best-scored gates, then a radial check on each remaining gate.
		/// </summary>
		public static void ProcessRayMultipass(Int32 r, Single[] VEL, Single[] VDA, Single[][] PrvVEL, Single[][] PrvVDA, Single[][] NxtVEL, Single[][] NxtVDA, Single Nyquist, Single GateSize, Int32 M_Azimuthal = 0, Int32 M_Radial = 0)
		{
			// Gates are visited starting just inside MidUR and moving toward gate 0, then from
			// MidUR outward, so the middle range is handled first.
			Single BlindThreshold = 0.8f;
			float Reference;
			int i;

			// With 250 m gates MidUR is 80. A ray of only 60 gates uses 30.
			Int32 MidUR = (Int32)(20000d / GateSize);
			if (MidUR >= (VEL.Length)) MidUR = VEL.Length / 2;

			List<int> Gates = new List<int>(VEL.Length);
			for (i = MidUR - 1; i >= 0; i--)
			{
				if (VDA[i] != (int)Zhang2D.ProcessingFlag.Missing & VDA[i] != (int)Zhang2D.ProcessingFlag.HighConfidence)
				{
					Gates.Add(i);
				}
			}
			for (i = MidUR; i < VDA.Length; i++)
			{
				if (VDA[i] != (int)Zhang2D.ProcessingFlag.Missing & VDA[i] != (int)Zhang2D.ProcessingFlag.HighConfidence)
				{
					Gates.Add(i);
				}
			}

			// AzimuthalBelief keeps each gate's azimuthal reference from the first stage so the
			// last stage can cross-check against it. Gates that stage skips keep 0.
			Single[] FVEL = new Single[VDA.Length];
			Single[] AzimuthalBelief = new Single[VDA.Length];

			foreach (var g in Gates)
			{
				if (VDA[g] != (int)Zhang2D.ProcessingFlag.HighConfidence && VDA[g] != (int)Zhang2D.ProcessingFlag.Missing && VDA[g] != (int)Zhang2D.ProcessingFlag.LCAzimuthal)
				{
					//Zhang (2005) uses 1/3Nv for LC azimuthal processing
					int FoundM;
					// Earlier rays are tried first. If none qualify, the following rays are used,
					// and both need M_Azimuthal + 3 rays.
					Reference = GetMultipassAzimuthalReferenceVelocity(PrvVEL, PrvVDA, g, M_Azimuthal, BlindThreshold * Nyquist, out FoundM);

					if (Single.IsNegativeInfinity(Reference))
					{
						int FoundM2;
						Reference = GetMultipassAzimuthalReferenceVelocity(NxtVEL, NxtVDA, g, M_Azimuthal, BlindThreshold * Nyquist, out FoundM2);
					}

					AzimuthalBelief[g] = Reference;

					if (!Single.IsNegativeInfinity(Reference))
					{
						Single Solution = GetBestFold(Reference, VEL[g], Nyquist);

						// No fold was needed. LCRadial is promoted to HighConfidence, since the
						// radial and azimuthal checks now agree, and Unprocessed becomes
						// LCAzimuthal.
						if (VEL[g] == Solution)
						{
							if (VDA[g] == (int)Zhang2D.ProcessingFlag.LCRadial)
							{
								VDA[g] = (int)Zhang2D.ProcessingFlag.HighConfidence;
							}
							else if (VDA[g] == (int)Zhang2D.ProcessingFlag.Unprocessed)
							{
								VDA[g] = (int)Zhang2D.ProcessingFlag.LCAzimuthal;
							}
						}
						else
						{
							// The combined test reduces to Unprocessed: only such a gate takes the
							// folded value, with the old one saved in FVEL. LCRadial and
							// FPAzimuthal gates keep theirs.
							if (VDA[g] != (int)Zhang2D.ProcessingFlag.LCRadial && VDA[g] == (int)Zhang2D.ProcessingFlag.Unprocessed)
							{
								VDA[g] = (int)Zhang2D.ProcessingFlag.LCAzimuthal;
								FVEL[g] = VEL[g];
								VEL[g] = Solution;
							}
						}
					}
				}
			}

			// Scores weight nearby HighConfidence, FPAzimuthal and LCAzimuthal gates, and the
			// later stages visit the highest-scoring gates first.
			int[] ConfidenceMap = GetMultipassConfidenceScores(VDA, M_Radial);

			List<Tuple<int, int>> GatesDescending = new List<Tuple<int, int>>(VDA.Length);
			for (i = 0; i < VDA.Length; i++)
			{
				GatesDescending.Add(new Tuple<int, int>(i, ConfidenceMap[i]));
			}
			// OrderByDescending is stable, so gates with equal scores keep ascending index order.
			GatesDescending = GatesDescending.OrderByDescending(x => x.Item2).ToList();
			Gates = GatesDescending.Select(x => x.Item1).ToList();

			foreach (var g in Gates)
			{
				// Spreads confirmation from each gate in LCAzimuthal, FPAzimuthal or LCRadial
				// state.
				if (VDA[g] != (int)Zhang2D.ProcessingFlag.HighConfidence & VDA[g] != (int)Zhang2D.ProcessingFlag.Missing && VDA[g] != (int)Zhang2D.ProcessingFlag.Unprocessed)
				{
					for (int g2 = g + 1; g2 < VEL.Length; g2++)
					{
						// Only azimuthally flagged gates are checked; other gates are passed over
						// without ending the walk, while a failed check ends it. Confirmed gates
						// are promoted without refolding.
						if (VDA[g2] == (int)Zhang2D.ProcessingFlag.LCAzimuthal || VDA[g2] == (int)Zhang2D.ProcessingFlag.FPAzimuthal)
						{
							Reference = GetFirstPassRadialReferenceVelocity(VEL, VDA, g2, -1, M_Radial, BlindThreshold * Nyquist);

							if (!Single.IsNegativeInfinity(Reference) && Math.Abs(VEL[g2] - Reference) < (BlindThreshold * Nyquist))
							{
								//good match, update state
								//move on.
								VDA[g2] = (int)Zhang2D.ProcessingFlag.HighConfidence;
							}
							else break;
						}
					}
					for (int g2 = g - 1; g2 >= 0; g2--)
					{
						if (VDA[g2] == (int)Zhang2D.ProcessingFlag.LCAzimuthal || VDA[g2] == (int)Zhang2D.ProcessingFlag.FPAzimuthal)
						{
							Reference = GetFirstPassRadialReferenceVelocity(VEL, VDA, g2, 1, M_Radial, BlindThreshold * Nyquist);

							if (!Single.IsNegativeInfinity(Reference) && Math.Abs(VEL[g2] - Reference) < (BlindThreshold * Nyquist))
							{
								//good match, update state
								//move on.
								VDA[g2] = (int)Zhang2D.ProcessingFlag.HighConfidence;
							}
							else break;
						}
					}
				}
			}


			// Final stage: every gate still in doubt is folded against a radial reference and
			// promoted to HighConfidence where it also agrees with its azimuthal reference.
			foreach (var g in Gates)
			{
				if (VDA[g] != (int)Zhang2D.ProcessingFlag.Missing && VDA[g] != (int)Zhang2D.ProcessingFlag.HighConfidence)
				{
					Single Azi = AzimuthalBelief[g];
					Single PrvRadial;
					int M1;
					Single NxtRadial;
					int M2;

					PrvRadial = GetMultipassRadialReferenceVelocity(VEL, VDA, g, -1, M_Radial, BlindThreshold * Nyquist, out M1);
					NxtRadial = GetMultipassRadialReferenceVelocity(VEL, VDA, g, 1, M_Radial, BlindThreshold * Nyquist, out M2);

					Single Radial;

					// When both sides have a reference, the one found closer to the gate, with the
					// smaller M, wins. Ties go to the lower-index side.
					if (!Single.IsNegativeInfinity(PrvRadial) && !Single.IsNegativeInfinity(NxtRadial) && Math.Abs(M1) <= Math.Abs(M2))
					{
						Radial = PrvRadial;
					}
					else if (!Single.IsNegativeInfinity(PrvRadial) && !Single.IsNegativeInfinity(NxtRadial) && Math.Abs(M2) < Math.Abs(M1))
					{
						Radial = NxtRadial;
					}
					else if (!Single.IsNegativeInfinity(PrvRadial) && Single.IsNegativeInfinity(NxtRadial))
					{
						Radial = PrvRadial;
					}
					else if (Single.IsNegativeInfinity(PrvRadial) && !Single.IsNegativeInfinity(NxtRadial))
					{
						Radial = NxtRadial;
					}
					else
					{
						// With no radial reference on either side, the gate keeps its state and
						// value.
						continue;
					}

					Single Solution = GetBestFold(Radial, VEL[g], Nyquist);

					if (VEL[g] == Solution)
					{
						if (VDA[g] == (int)Zhang2D.ProcessingFlag.Unprocessed || VDA[g] == (int)Zhang2D.ProcessingFlag.LCRadial)
						{
							// Without an azimuthal reference the gate can reach only LCRadial
							// here.
							if (!Single.IsNegativeInfinity(Azi) && Math.Abs(VEL[g] - Azi) < (BlindThreshold * Nyquist))
							{
								VDA[g] = (int)Zhang2D.ProcessingFlag.HighConfidence;
							}
							else
							{
								VDA[g] = (int)Zhang2D.ProcessingFlag.LCRadial;
							}
						}
						else if (VDA[g] == (int)Zhang2D.ProcessingFlag.LCAzimuthal || VDA[g] == (int)Zhang2D.ProcessingFlag.FPAzimuthal)
						{
							VDA[g] = (int)Zhang2D.ProcessingFlag.HighConfidence;
						}
						else if (VDA[g] == (int)Zhang2D.ProcessingFlag.HighConfidence || VDA[g] == (int)Zhang2D.ProcessingFlag.Missing)
						{
							throw new Exception("This literally should never haopen.");
						}
					}
					else
					{
						if (VDA[g] == (int)Zhang2D.ProcessingFlag.Unprocessed || VDA[g] == (int)Zhang2D.ProcessingFlag.LCRadial)
						{
							// The folded value is checked against the azimuthal reference before
							// it is stored below.
							if (!Single.IsNegativeInfinity(Azi) && Math.Abs(Solution - Azi) < (BlindThreshold * Nyquist))
							{
								VDA[g] = (int)Zhang2D.ProcessingFlag.HighConfidence;
							}
							else
							{
								VDA[g] = (int)Zhang2D.ProcessingFlag.LCRadial;
							}
							VEL[g] = Solution;
						}
						else if (VDA[g] == (int)Zhang2D.ProcessingFlag.LCAzimuthal || VDA[g] == (int)Zhang2D.ProcessingFlag.FPAzimuthal)
						{
							// An azimuthally flagged gate that needed a different fold radially
							// takes the radial value and is downgraded to LCRadial.
							VEL[g] = Solution;
							VDA[g] = (int)Zhang2D.ProcessingFlag.LCRadial;
						}
						else if (VDA[g] == (int)Zhang2D.ProcessingFlag.HighConfidence || VDA[g] == (int)Zhang2D.ProcessingFlag.Missing)
						{
							throw new Exception("This literally should never haopen.");
						}
					}
				}
			}
		}

		/// <summary>
		/// Looks for the first i from 0 to MaxM where rays i, i+1 and i+2 are all confident at Gate
		/// and step by less than the threshold, and returns their mean. Values 10, 11 and 12 give
		/// 11. It returns negative infinity if no such run exists.
		/// </summary>
		public static Single GetFirstPassAzimuthalReferenceVelocity(Single[][] PrvVEL, Single[][] PrvVDA, Int32 Gate, Int32 MaxM, Single DiscontinuityThreshold)
		{
			for (int i = 0; i <= MaxM; i++)
			{
				if (PrvVDA[i][Gate] == (int)Zhang2D.ProcessingFlag.HighConfidence || PrvVDA[i][Gate] == (int)Zhang2D.ProcessingFlag.FPAzimuthal)
				{
					if (PrvVDA[1 + i][Gate] == (int)Zhang2D.ProcessingFlag.HighConfidence || PrvVDA[1 + i][Gate] == (int)Zhang2D.ProcessingFlag.FPAzimuthal)
					{
						if (PrvVDA[2 + i][Gate] == (int)Zhang2D.ProcessingFlag.HighConfidence || PrvVDA[2 + i][Gate] == (int)Zhang2D.ProcessingFlag.FPAzimuthal)
						{
							if (Math.Abs(PrvVEL[i][Gate] - PrvVEL[1 + i][Gate]) < DiscontinuityThreshold
								&& Math.Abs(PrvVEL[1 + i][Gate] - PrvVEL[2 + i][Gate]) < DiscontinuityThreshold)
							{
								return (PrvVEL[i][Gate] + PrvVEL[1 + i][Gate] + PrvVEL[2 + i][Gate]) / 3f;
							}
						}
					}
				}
			}
			return Single.NegativeInfinity;
		}

		/// <summary>
		/// Same search as the first-pass version, also reporting the offset where the run began, or
		/// -1.
		/// </summary>
		public static Single GetMultipassAzimuthalReferenceVelocity(Single[][] PrvVEL, Single[][] PrvVDA, Int32 Gate, Int32 MaxM, Single DiscontinuityThreshold, out int FoundM)
		{
			for (int i = 0; i <= MaxM; i++)
			{
				if (PrvVDA[i][Gate] == (int)Zhang2D.ProcessingFlag.HighConfidence || PrvVDA[i][Gate] == (int)Zhang2D.ProcessingFlag.FPAzimuthal)
				{
					if (PrvVDA[1 + i][Gate] == (int)Zhang2D.ProcessingFlag.HighConfidence || PrvVDA[1 + i][Gate] == (int)Zhang2D.ProcessingFlag.FPAzimuthal)
					{
						if (PrvVDA[2 + i][Gate] == (int)Zhang2D.ProcessingFlag.HighConfidence || PrvVDA[2 + i][Gate] == (int)Zhang2D.ProcessingFlag.FPAzimuthal)
						{
							if (Math.Abs(PrvVEL[i][Gate] - PrvVEL[1 + i][Gate]) < DiscontinuityThreshold
								&& Math.Abs(PrvVEL[1 + i][Gate] - PrvVEL[2 + i][Gate]) < DiscontinuityThreshold)
							{
								FoundM = i;
								return (PrvVEL[i][Gate] + PrvVEL[1 + i][Gate] + PrvVEL[2 + i][Gate]) / 3f;
							}
						}
					}
				}
			}
			FoundM = -1;
			return Single.NegativeInfinity;
		}

		/// <summary>
		/// Takes the three gates just beyond inGate + i*SearchDirection. For inGate 10, direction
		/// -1 and i 0 these are 9, 8 and 7. It returns their mean if they are confident and smooth.
		/// The first window that runs off either end of the ray returns negative infinity without
		/// trying larger i.
		/// </summary>
		public static Single GetFirstPassRadialReferenceVelocity(Single[] VEL, Single[] VDA, Int32 inGate, Int32 SearchDirection, Int32 MaxM, Single DiscontinuityThreshold)
		{
			for (int i = 0; i <= MaxM; i += 1)
			{
				int g = inGate + i * SearchDirection;
				int g1 = g + SearchDirection;
				int g2 = g + 2 * SearchDirection;
				int g3 = g + 3 * SearchDirection;

				if (g1 < 0 || g2 < 0 || g3 < 0 || g1 >= VEL.Length || g2 >= VEL.Length || g3 >= VEL.Length)
				{
					return Single.NegativeInfinity;
				}

				if (Math.Abs(VEL[g3] - VEL[g2]) < DiscontinuityThreshold
					&& Math.Abs(VEL[g2] - VEL[g1]) < DiscontinuityThreshold)
				{
					if (VDA[g3] == (int)Zhang2D.ProcessingFlag.HighConfidence || VDA[g3] == (int)Zhang2D.ProcessingFlag.FPAzimuthal)
					{
						if (VDA[g2] == (int)Zhang2D.ProcessingFlag.HighConfidence || VDA[g2] == (int)Zhang2D.ProcessingFlag.FPAzimuthal)
						{
							if (VDA[g1] == (int)Zhang2D.ProcessingFlag.HighConfidence || VDA[g1] == (int)Zhang2D.ProcessingFlag.FPAzimuthal)
							{
								return (VEL[g1] + VEL[g2] + VEL[g3]) / 3f;
							}
						}
					}
				}
			}
			return Single.NegativeInfinity;
		}

		/// <summary>
		/// Same window search as the first-pass radial helper, also reporting the offset i where
		/// the run was found, or -1.
		/// </summary>
		public static Single GetMultipassRadialReferenceVelocity(Single[] VEL, Single[] VDA, Int32 inGate, Int32 SearchDirection, Int32 MaxM, Single DiscontinuityThreshold, out int MFound)
		{
			for (int i = 0; i <= MaxM; i += 1)
			{
				int g = inGate + i * SearchDirection;
				int g1 = g + SearchDirection;
				int g2 = g + 2 * SearchDirection;
				int g3 = g + 3 * SearchDirection;

				if ((g1 < 0 & g2 < 0) || g3 < 0 || g1 >= VEL.Length || g2 >= VEL.Length || g3 >= VEL.Length)
				{
					MFound = -1;
					return Single.NegativeInfinity;
				}

				if (Math.Abs(VEL[g3] - VEL[g2]) < DiscontinuityThreshold
					&& Math.Abs(VEL[g2] - VEL[g1]) < DiscontinuityThreshold)
				{
					if (VDA[g3] == (int)Zhang2D.ProcessingFlag.HighConfidence || VDA[g3] == (int)Zhang2D.ProcessingFlag.FPAzimuthal)
					{
						if (VDA[g2] == (int)Zhang2D.ProcessingFlag.HighConfidence || VDA[g2] == (int)Zhang2D.ProcessingFlag.FPAzimuthal)
						{
							if (VDA[g1] == (int)Zhang2D.ProcessingFlag.HighConfidence || VDA[g1] == (int)Zhang2D.ProcessingFlag.FPAzimuthal)
							{
								MFound = i;
								return (VEL[g1] + VEL[g2] + VEL[g3]) / 3f;
							}
						}
					}
				}
			}
			MFound = -1;
			return Single.NegativeInfinity;
		}

		/// <summary>
		/// A gate becomes a candidate only if four tests hold. It and two gates on each side must
		/// be confident (H). It must have at least MinRange present gates on each side (T). No
		/// velocity jump may lie in its five-gate window (A). It must be confident in each of
		/// earlier rays 0, 1 and 2 (E).
		/// </summary>
		public static List<int> GetFirstPassInitialGateCandidates(Single[] VEL, Single[] VDA, Single[][] PrvVEL, Single[][] PrvVDA, Single GateSize, Single DiscontinuityThreshold)
		{
			Int32[] AB = new Int32[VDA.Length];
			Int32[] BB = new Int32[VDA.Length];
			Int32[] AT = new Int32[VDA.Length];
			Int32[] BT = new Int32[VDA.Length];
			int[] V = new int[VDA.Length];
			Boolean[] H = new Boolean[VDA.Length];
			Boolean[] T = new Boolean[VDA.Length];
			Boolean[] E = new Boolean[VDA.Length];
			Boolean[] A = new Boolean[VDA.Length];

			int MinSize = 2;
			// With 250 m gates this gives 20, so about 5 km of present data is needed on each
			// side.
			int MinRange = (int)Math.Ceiling(5000d / GateSize);
			int gl = 1 + (2 * MinSize); // gate count
			Int32 S = 0; //sum of consecutively confident gates behind
			Int32 S2 = 0; //sum of consecutively possible gates behind
			// AB and AT hold the lengths of the unbroken confident and present runs ending just
			// before gate i. A Missing gate resets both, and an unconfident gate resets only AB.
			for (int i = 0; i < VDA.Length; i++)
			{
				AB[i] = S;
				AT[i] = S2;

				if (VDA[i] != (int)Zhang2D.ProcessingFlag.Missing)
				{
					S2++;

					if (VDA[i] == (int)Zhang2D.ProcessingFlag.HighConfidence || VDA[i] == (int)Zhang2D.ProcessingFlag.FPAzimuthal)
					{
						S++;
					}
					else
					{
						S = 0;
					}
				}
				else
				{
					S = 0;
					S2 = 0;
				}
			}

			S = 0;
			S2 = 0;
			// BB and BT are the same run lengths counted from the far end, for the gates just
			// after i.
			for (int i = VDA.Length - 1; i >= 0; i--)
			{
				BB[i] = S;
				BT[i] = S2;

				if (VDA[i] != (int)Zhang2D.ProcessingFlag.Missing)
				{
					S2++;

					if (VDA[i] == (int)Zhang2D.ProcessingFlag.HighConfidence || VDA[i] == (int)Zhang2D.ProcessingFlag.FPAzimuthal)
					{
						S++;
					}
					else
					{
						S = 0;
					}
				}
				else
				{
					S2 = 0;
					S = 0;
				}
			}

			for (int i = 0; i < VDA.Length; i++)
			{
				if (VDA[i] != (int)Zhang2D.ProcessingFlag.Missing)
				{
					if (AT[i] >= MinRange && BT[i] >= MinRange) T[i] = true; //thats a true

					if (VDA[i] == (int)Zhang2D.ProcessingFlag.HighConfidence || VDA[i] == (int)Zhang2D.ProcessingFlag.FPAzimuthal)
					{
						if (AB[i] >= MinSize && BB[i] >= MinSize)
						{
							H[i] = true; //thats a true
						}
					}
				}
			}

			// V[i] marks a jump between gates i-1 and i larger than the threshold.
			for (int i = 1; i < VEL.Length; i++)
			{
				if (VDA[i] != (int)Zhang2D.ProcessingFlag.Missing && VDA[i - 1] != (int)Zhang2D.ProcessingFlag.Missing)
				{
					if ((Math.Abs(VEL[i] - VEL[i - 1]) > DiscontinuityThreshold))
					{
						V[i] = 1;
					}
				}
			}

			// Starts the sliding sum over V[0..4], the window for gate 2.
			int IN = 0;
			for (int i = 0; i < gl; i++)
			{
				IN = IN + V[i];
			}

			// Slides the five-entry window V[i-2..i+2] one gate per step. A holds where no jump
			// lies between any adjacent gates from i-3 to i+2, for gates 2 through Length-4.
			for (int i = MinSize; i < VDA.Length - (MinSize + 1); i++)
			{
				if (IN == 0)
				{
					A[i] = true; //thats a true
				}

				IN = IN - V[i - MinSize];
				IN = IN + V[i + MinSize + 1];
			}

			#region Middle (3rd) PASS -- NON MATLAB
			for (int i = 0; i < VDA.Length; i++)
			{
				// Requires PrvVDA to have at least three rays as long as this one.
				E[i] = (PrvVDA[0][i] == (int)Zhang2D.ProcessingFlag.HighConfidence || PrvVDA[0][i] == (int)Zhang2D.ProcessingFlag.FPAzimuthal)
						  && (PrvVDA[1][i] == (int)Zhang2D.ProcessingFlag.HighConfidence || PrvVDA[1][i] == (int)Zhang2D.ProcessingFlag.FPAzimuthal)
						  && (PrvVDA[2][i] == (int)Zhang2D.ProcessingFlag.HighConfidence || PrvVDA[2][i] == (int)Zhang2D.ProcessingFlag.FPAzimuthal);//thats a true;
			}
			#endregion

			List<int> InitialGateCandidates = new List<int>();
			// Listed from the far end inward, which sets the order ProcessRayFirstPass grows from.
			for (int i = VDA.Length - 1; i >= 0; i--)
			{
				if (H[i] && T[i] && A[i] && E[i])
				{
					InitialGateCandidates.Add(i);
				}
			}

			return InitialGateCandidates;
		}

		/// <summary>
		/// Each gate's score is the weighted count of itself and the DEPTH gates on each side, with
		/// weights 5 for HighConfidence, 3 for FPAzimuthal and 1 for LCAzimuthal. For M 0 in an
		/// all-HighConfidence interior, a gate scores 7 × 5 = 35.
		/// </summary>
		public static int[] GetMultipassConfidenceScores(Single[] VDA, int M)
		{
			int[] V = new int[VDA.Length];
			int[] U = new int[VDA.Length];

			int DEPTH = M + 3;

			int S = 0;
			// Running sum: V[i] holds the weights of gates i-DEPTH through i-1.
			for (int i = 0; i < VDA.Length; i++)
			{
				V[i] = S;

				if ((i - DEPTH) >= 0)
				{
					switch (VDA[i - DEPTH])
					{
						case (int)Zhang2D.ProcessingFlag.HighConfidence:
							S = S - 5;
							break;

						case (int)Zhang2D.ProcessingFlag.FPAzimuthal:
							S = S - 3;
							break;

						case (int)Zhang2D.ProcessingFlag.LCAzimuthal:
							S = S - 1;
							break;

						default:
							break;
					}
				}

				switch (VDA[i])
				{
					case (int)Zhang2D.ProcessingFlag.HighConfidence:
						S = S + 5;
						break;

					case (int)Zhang2D.ProcessingFlag.FPAzimuthal:
						S = S + 3;
						break;

					case (int)Zhang2D.ProcessingFlag.LCAzimuthal:
						S = S + 1;
						break;

					default:
						break;
				}
			}

			S = 0;
			// Reverse running sum: U[i] holds the weights of gates i+1 through i+DEPTH.
			for (int i = VDA.Length - 1; i >= 0; i--)
			{
				U[i] = S;
				switch (VDA[i])
				{
					case (int)Zhang2D.ProcessingFlag.HighConfidence:
						S = S + 5;
						break;

					case (int)Zhang2D.ProcessingFlag.FPAzimuthal:
						S = S + 3;
						break;

					case (int)Zhang2D.ProcessingFlag.LCAzimuthal:
						S = S + 1;
						break;

					default:
						break;
				}

				if ((i + DEPTH < VDA.Length))
				{
					switch (VDA[i + DEPTH])
					{
						case (int)Zhang2D.ProcessingFlag.HighConfidence:
							S = S - 5;
							break;

						case (int)Zhang2D.ProcessingFlag.FPAzimuthal:
							S = S - 3;
							break;

						case (int)Zhang2D.ProcessingFlag.LCAzimuthal:
							S = S - 1;
							break;

						default:
							break;
					}
				}
			}

			int[] Result = new int[VDA.Length];
			// Adds the gate's own weight to the two side sums.
			for (int i = 0; i < VDA.Length; i++)
			{
				Result[i] = V[i] + U[i];

				switch (VDA[i])
				{
					case (int)Zhang2D.ProcessingFlag.HighConfidence:
						Result[i] = Result[i] + 5;
						break;

					case (int)Zhang2D.ProcessingFlag.FPAzimuthal:
						Result[i] = Result[i] + 3;
						break;

					case (int)Zhang2D.ProcessingFlag.LCAzimuthal:
						Result[i] = Result[i] + 1;
						break;

					default:
						break;
				}
			}

			return Result;
		}
	}
}
