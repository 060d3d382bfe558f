using System;
using System.Linq;
using System.Collections.Generic;

// This class contains a 1.5 pass doppler velocity de-aliasing algorithm.
// While floating-point math is used to get the math close to machine precision (DOUBLE_EPSILON),
// the vast majority of operations in this algorithm use Int32 math.

namespace GURU.Core.Algorithms
{
  public static class Zhang2D
  {
    #region De-aliasing Parameters and Settings.
    /// <summary>
    /// These values are stored as floats in the VDA arrays and compared with ==, so they must stay
    /// small whole numbers that floats hold exactly.
    /// </summary>
    public enum ProcessingFlag : int { Missing = -1, Unprocessed = 0, FPAzimuthal = 10, HighConfidence = 11, LCAzimuthal = 20, LCRadial = 30 }
    #endregion

    public static float GetBestFold(float Reference, float Velocity, float Nyquist, float Threshold = 0.8f)
    {
      // First let's see if we are significantly aliased.
      if (Math.Abs(Velocity - Reference) > Threshold * Nyquist)
      {
        float ThisDiff = Math.Abs(Velocity - Reference);
        Int32 BestFold = 0;

        // Tries shifts of ±2 and ±4 Nyquist only. A shift is accepted only if it lands within half
        // the threshold of the reference, e.g. Nyquist 10 and threshold 0.8 need a gap under 4.
        for (int M = 1; M < 3; M++)
        {
          // The float casts here do nothing, since Velocity is already a float.
          float PlusM = (float)Velocity + M * 2f * Nyquist;
          float MinsM = (float)Velocity + M * -1f * 2f * Nyquist;

          int GiveUp = 0;

          float TmpDiff = Math.Abs(PlusM - Reference);
          if (TmpDiff < ThisDiff && TmpDiff < 0.5 * Threshold * Nyquist)
          {
            ThisDiff = TmpDiff;
            BestFold = M;
          }
          else
          {
            GiveUp++;
            float TmpDiff2 = Math.Abs(MinsM - Reference);
            if (TmpDiff2 < ThisDiff && TmpDiff2 < 0.5 * Threshold * Nyquist)
            {
              ThisDiff = TmpDiff2;
              BestFold = M * -1;
            }
            else GiveUp++;
          }

          // Stops early when neither the plus nor the minus fold helped at this M.
          if (GiveUp == 2) break;
        }
        // With BestFold 0 this returns Velocity unchanged. Example: Velocity -15, Reference 5,
        // Nyquist 10 gives a gap of 20; +20 lands at 5, so the result is 5.
        return Velocity + BestFold * 2f * Nyquist;
      }
      else return Velocity;
    }



    // This method scans the initial ray and performs a simple fold and flag on it without 
    // considering the rest of the surrounding data.
    // This is called when a new batch of rays is loaded.
    public static void ProcessInitialRay(float[] VEL, float[] VDA, float[][] NeighborVEL, float[][] NeighborVDA,
      float Nyquist, float Vr)
    {
      // Make the outer ray win in a conflict by processing it individually.
      for (int j = 0; j < VEL.Length; j++)
      {
        // Both NaN and NegativeInfinity count as missing.
        if (float.IsNegativeInfinity(VEL[j]) || float.IsNaN(VEL[j])) VDA[j] = (float)ProcessingFlag.Missing;
        else
        {
          // Every valid gate of the outer ray is folded against the single value Vr.
          VEL[j] = GetBestFold(Vr, VEL[j], Nyquist);
          VDA[j] = (float)ProcessingFlag.HighConfidence;
        }
      }

      // Now process the neighbors, withholding if conflict arises.
      for (int i = 0; i < NeighborVEL.Length; i++)
      {
        // NeighborVEL arrays are indexed with VEL.Length, so every neighbor must be at least as
        // long as VEL.
        var NG = NeighborVEL[i];
        for (int j = 0; j < VEL.Length; j++)
        {

          // Missing data.
          if (float.IsNegativeInfinity(VEL[j]) || float.IsNaN(VEL[j])) NeighborVDA[i][j] = (float)ProcessingFlag.Missing;

          // The reference gate is missing or unprocessed.
          else if (VDA[j] == (float)ProcessingFlag.Missing || VDA[j] == (float)ProcessingFlag.Unprocessed) NeighborVDA[i][j] = (float)ProcessingFlag.Unprocessed;

          else
          {
            // Use the outer leading edge as the reference.
            Vr = VEL[j];

            // If the other ray is within one nyquist of the outer reference, consider it.
            if (VDA[j] == (float)ProcessingFlag.HighConfidence && Math.Abs(NG[j] - Vr) < Nyquist * 0.8)
            {
              NG[j] = GetBestFold(Vr, NG[j], Nyquist);
              NeighborVDA[i][j] = (float)ProcessingFlag.HighConfidence;
            }

            // Otherwise wait for the next pass (guaranteed lightly corrected, so likely right).
            else
            {
              NeighborVDA[i][j] = (float)ProcessingFlag.Unprocessed;
            }

          }
        }
      } // Now process the neighbors, withholding if conflict arises.
    } // This method scans the initial ray and performs a simple fold and flag on it without considering the rest of the surrounding data.




    // DATA FLAG DEFINITIONS
    //  -1:  Missing data.
    //  0:  Unprocessed.
    // 10:  First-pass FP-Azi.
    // 11:  High-confidence.
    // 20:  Low-confidence FP-Azi.
    // 30:  Low-confidence FS-Rad.
    public static void ProcessRayFirstPass(int I, float[] VEL, float[] VDA,
      float[][] PrvVEL, float[][] PrvVDA,
      float Nyquist, float GateSize,
      int M_Azimuthal = 0, int M_Radial = 0)
    {
      // Frequently used constants.
      float CutoffScore = 0.8f;

      // Step 1:
      // Scan the ray for rays at a higher confidence that are within one nyquist.
      for (int j = 0; j < VEL.Length; j++)
      {
        // Missing data, we don't care about it.
        if (float.IsNegativeInfinity(VEL[j]) || float.IsNaN(VEL[j])) VDA[j] = (float)ProcessingFlag.Missing;

        // Already processed as an FP-Azi.  We'll keep it intact.
        else if (VDA[j] == (float)ProcessingFlag.FPAzimuthal) { }

        else
        {
          // Compute the azimuthal alias consensus.
          float AzimuthalReference = GetFirstPassAzimuthalReferenceVelocity(PrvVEL, PrvVDA, j, M_Azimuthal, CutoffScore * Nyquist);

          // The FPAZI algorithm checks to see if theres an HC ray upwind.
          // If so, the FPAZI algorithm replaces the raw velocity with the HC velocity.
          // If not, we don't do anything.

          // If there is no outer ray, the AzimuthalReference will be negative infinity.
          // If there is an outer ray, but it's more different than one Nyquist interval, then the AzimuthalReference will
          //   be that ray with a confidence of zero.

          // So, if the AzimuthalReference is negative infinity, or more than 1 Nyquist different from the current ray, we do nothing.
          if (float.IsNegativeInfinity(AzimuthalReference) || !(Math.Abs(AzimuthalReference - VEL[j]) < Nyquist * CutoffScore))
          {
            VDA[j] = (float)ProcessingFlag.Unprocessed;
          }

          // Otherwise we are confident in this gate and report it as such.
          else
          {
            VDA[j] = (float)ProcessingFlag.FPAzimuthal;
          }
        }
      }

      // Step 2 and 3
      // Pre-compute the initial candidate gates.
      // This speeds things up significantly.
      Int32 MinMinGate = VEL.Length;
      // Radial repair starts two gates away from each candidate seed, so the seed's immediate
      // neighbors are skipped.
      int RadialReferenceGateUsable = 2;
      // Candidates come back in descending gate order.
      var initialGates = GetFirstPassInitialGateCandidates(VEL, VDA, PrvVEL, PrvVDA, GateSize, CutoffScore * Nyquist);

      foreach (int j in initialGates)
      {
        // Alias window searches upwind.
        for (int j2 = j + RadialReferenceGateUsable; j2 < VEL.Length; j2++)
        {
          // If we are HC, we are done repairing data for this analysis.
          if (VDA[j2] == (float)ProcessingFlag.HighConfidence) break;

          // If we are missing, we are done.
          if (VDA[j2] == (float)ProcessingFlag.Missing) break;

          // Now checks the inner GG to see if its worked.
          // And, also checks the GG to see if an HC is located at the poin
          float RadialReference = GetFirstPassRadialReferenceVelocity(VEL, VDA, j2, -1, M_Radial, CutoffScore * Nyquist);

          if (!float.IsNegativeInfinity(RadialReference) && Math.Abs(VEL[j2] - RadialReference) < Nyquist * CutoffScore)
          {
            VEL[j2] = GetBestFold(RadialReference, VEL[j2], Nyquist);
            VDA[j2] = (float)ProcessingFlag.HighConfidence;
          }
          else
          {
            VDA[j2] = (float)ProcessingFlag.Unprocessed;
            break;
          }
        }

        // Alias window searches downwind.
        for (int j2 = j - RadialReferenceGateUsable; j2 >= 0; j2--)
        {
          // Keep track of the absolute minimum.
          if (j2 < MinMinGate) MinMinGate = j2;

          // If we are missing, we are done.
          if (VDA[j2] == (float)ProcessingFlag.Missing) break;

          // If we are HC, we are done repairing data for this analysis.
          if (VDA[j2] == (float)ProcessingFlag.HighConfidence) break;

          // Now checks the inner GG to see if its worked.
          // And, also checks the GG to see if an HC is located at the point 
          float RadialReference = GetFirstPassRadialReferenceVelocity(VEL, VDA, j2, 1, M_Radial, CutoffScore * Nyquist);

          if (!float.IsNegativeInfinity(RadialReference) && Math.Abs(VEL[j2] - RadialReference) < Nyquist * CutoffScore)
          {
            VEL[j2] = GetBestFold(RadialReference, VEL[j2], Nyquist);
            VDA[j2] = (float)ProcessingFlag.HighConfidence;
          }
          else
          {
            VDA[j2] = (float)ProcessingFlag.Unprocessed;
            break;
          }
        }
      }
    } // Invoked for each ray at the end of DealiaseBatch.

    public static void ProcessRayMultipass(int I, float[] VEL, float[] VDA,
      float[][] PrvVEL, float[][] PrvVDA,
      float[][] NxtVEL, float[][] NxtVDA,
      float Nyquist, float GateSize,
      int M_Azimuthal = 0, int M_Radial = 0)
    {
      // Frequently used constants.
      float CutoffScore = 0.8f;

      // Before we process anything, let's key off the leading edge of the beam.
      // We can't start a repair operation outside of ~20 km because there isn't enough data.
      // Find the suitable alias-seed gates near the middle of the beam.
      int maxInitialSearchDist = (int)(20000d / GateSize);
      if (maxInitialSearchDist >= VEL.Length) maxInitialSearchDist = VEL.Length / 2;
      List<int> initialSearchGates = new List<int>(VEL.Length);

      // Seeds are taken nearest-first going inward from the limit, then outward from it to the end
      // of the ray.
      for (int j = maxInitialSearchDist - 1; j >= 0; j--)
      {
        if (VDA[j] == (float)ProcessingFlag.Missing || VDA[j] == (float)ProcessingFlag.HighConfidence) continue;
        initialSearchGates.Add(j);
      }
      for (int j = maxInitialSearchDist; j < VDA.Length; j++)
      {
        if (VDA[j] == (float)ProcessingFlag.Missing || VDA[j] == (float)ProcessingFlag.HighConfidence) continue;
        initialSearchGates.Add(j);
      }
      
      // Our buffer that measures the confidence in the original velocities for the higher-order dealias.
      float[] OriginalVelocityConfidence = new float[VDA.Length];
      // Storage for the large-scale azimuthal properties.
      float[] MultipassAzimuthalReferences = new float[VDA.Length];
      
      // Next search for azimuthal alignment between gates.
      foreach (var j in initialSearchGates)
      {
        // Skip over missing values or already processed values.
        if (VDA[j] == (float)ProcessingFlag.HighConfidence || VDA[j] == (float)ProcessingFlag.Missing ||
          VDA[j] == (float)ProcessingFlag.LCAzimuthal) continue;

        // Compute the azimuthal alias consensus.
        int FoundM = 0;
        float AzimuthalReference = GetMultipassAzimuthalReferenceVelocity(PrvVEL, PrvVDA, j, M_Azimuthal, CutoffScore * Nyquist, out FoundM);

        // The result of the following-ray search is never copied into AzimuthalReference, so a
        // missing previous-ray reference stays missing.
        if (float.IsNegativeInfinity(AzimuthalReference))
        {
          float BackupAzimuthalReference = GetMultipassAzimuthalReferenceVelocity(NxtVEL, NxtVDA, j, M_Azimuthal, CutoffScore * Nyquist,
            out FoundM);
        }

        MultipassAzimuthalReferences[j] = AzimuthalReference;

        if (!float.IsNegativeInfinity(AzimuthalReference))
        {
          float Velct = GetBestFold(AzimuthalReference, VEL[j], Nyquist);

          // Exact float equality: GetBestFold returns the input unchanged when no fold applies.
          if (VEL[j] == Velct)
          {
            // Just repaired as having no error by azimuthal search.
            if (VDA[j] == (float)ProcessingFlag.LCRadial)
            {
              VDA[j] = (float)ProcessingFlag.HighConfidence;
            }
            else if (VDA[j] == (float)ProcessingFlag.Unprocessed)
            {
              VDA[j] = (float)ProcessingFlag.LCAzimuthal;
            }
          }
          // Azimuthal reference demands a repair.
          else
          {
            // LCRadial gates that the azimuthal reference would refold are left as they are.
            if (VDA[j] == (float)ProcessingFlag.LCRadial) { }
            else if (VDA[j] == (float)ProcessingFlag.Unprocessed)
            {
              VDA[j] = (float)ProcessingFlag.LCAzimuthal;

              // Mark the original scan as being a bad velocity measurement by azimuthal range matching.
              OriginalVelocityConfidence[j] = VEL[j];

              // Replace the bad measurement with a good estimate from azimuthal range matching.
              VEL[j] = Velct;
            }
          }
        }
      }


      // Now start the radial repair process.
      // Within each repairable gate, do the entire alias search to find the best-match.


      // Create a confidence score for each gate by summing up the confidence numbers in the DA buffer.
      var MultipassRadialConfidenceScores = GetMultipassConfidenceScores(VDA, M_Radial);

      // Start to build a bucket that has both the JJ (gate index) and ConfScore (confidence score).
      var Values = new List<Tuple<int, int>>(VDA.Length);
      for (int j = 0; j < VDA.Length; j++) Values.Add(new Tuple<int, int>(j, MultipassRadialConfidenceScores[j]));

      // Order this bucket by descending confident score and form the new order to get as many HC anchors as possible.
      // We system-sort the index points.
      Values = Values.OrderByDescending(x => x.Item2).ToList();

      // Ordered these rays by confidence.
      initialSearchGates = Values.Select(x => x.Item1).ToList();

      // Repair in rank order.
      foreach (var j in initialSearchGates)
      {
        // Skip high-confidence, missing and unprocessed gates.
        if (VDA[j] == (float)ProcessingFlag.HighConfidence || VDA[j] == (float)ProcessingFlag.Missing || VDA[j] == (float)ProcessingFlag.Unprocessed) continue;


        // **************************************************************
        // HOW GOOD IS THE HC ANCHOR

        // Alias window searches upwind.
        for (int j2 = j + 1; j2 < VEL.Length; j2++)
        {
          // Only azimuthally processed gates are checked; all others are passed over.
          if (VDA[j2] != (float)ProcessingFlag.LCAzimuthal && VDA[j2] != (float)ProcessingFlag.FPAzimuthal) continue;

          // Now checks the inner GG to see if its worked.
          float RadialReference = GetFirstPassRadialReferenceVelocity(VEL, VDA, j2, -1, M_Radial, CutoffScore * Nyquist);

          if (!float.IsNegativeInfinity(RadialReference) && Math.Abs(VEL[j2] - RadialReference) < Nyquist * CutoffScore)
          {
            VDA[j2] = (float)ProcessingFlag.HighConfidence;
          }
          else break;
        }

        // Alias window searches downwind.
        for (int j2 = j - 1; j2 >= 0; j2--)
        {
          // Only azimuthally processed gates are checked; all others are passed over.
          if (VDA[j2] != (float)ProcessingFlag.LCAzimuthal && VDA[j2] != (float)ProcessingFlag.FPAzimuthal) continue;

          // Now checks the inner GG to see if its worked.
          float RadialReference = GetFirstPassRadialReferenceVelocity(VEL, VDA, j2, 1, M_Radial, CutoffScore * Nyquist);

          if (!float.IsNegativeInfinity(RadialReference) && Math.Abs(VEL[j2] - RadialReference) < Nyquist * CutoffScore)
          {
            VDA[j2] = (float)ProcessingFlag.HighConfidence;
          }
          else break;
        }
      }

      // The same ranked order is reused, but the flags now include the upgrades made above.
      foreach (var j in initialSearchGates)
      {
        // **************************************************************
        // REPAIR OR ACCEPT MONOTONIC LC GATE

        // If our rank ordered point has been repaired to high confidence, we will move along and do nothing.
        // If we are still unprocessed, we will:
        //   1)  Look for a best-match in the alias hierarchy in either direction.
        //   2)  If it fits, embrace it and mark as HC.
        //   3)  If no match, flag it as LCRadial with best-match (but keep raw).

        if (VDA[j] == (float)ProcessingFlag.HighConfidence || VDA[j] == (float)ProcessingFlag.Missing) continue;

        // Cache the azimuthal repair reference.
        float RefFA = MultipassAzimuthalReferences[j];

        // Compute the radial alias consensus for each side.
        int FoundM_Up = 0;
        int FoundM_Down = 0;
        float RadialReferenceUpwind = GetMultipassRadialReferenceVelocity(VEL, VDA, j, -1, M_Radial, CutoffScore * Nyquist, out FoundM_Up);
        float RadialReferenceDownwind = GetMultipassRadialReferenceVelocity(VEL, VDA, j, 1, M_Radial, CutoffScore * Nyquist, out FoundM_Down);

        float RadialReference = float.NegativeInfinity;
        Int32 FoundM = -1;

        // When both sides have a reference, the one found nearer (smaller M) wins, and upwind wins
        // a tie.
        if (!float.IsNegativeInfinity(RadialReferenceUpwind) && !float.IsNegativeInfinity(RadialReferenceDownwind))
        {
          if (FoundM_Up <= FoundM_Down)
          {
            RadialReference = RadialReferenceUpwind;
            RadialReferenceDownwind = RadialReferenceDownwind;
            FoundM = FoundM_Up;
          }
          else if (FoundM_Down < FoundM_Up)
          {
            RadialReference = RadialReferenceDownwind;
            RadialReferenceDownwind = RadialReferenceUpwind;
            FoundM = FoundM_Down;
          }
        }
        else if (!float.IsNegativeInfinity(RadialReferenceUpwind) && float.IsNegativeInfinity(RadialReferenceDownwind))
        {
          RadialReference = RadialReferenceUpwind;
          FoundM = FoundM_Up;
        }
        else if (float.IsNegativeInfinity(RadialReferenceUpwind) && !float.IsNegativeInfinity(RadialReferenceDownwind))
        {
          RadialReference = RadialReferenceDownwind;
          FoundM = FoundM_Down;
        }

        // If we found one, there are two cases.
        if (!float.IsNegativeInfinity(RadialReference))
        {
          float UnfoldedRadialReference = RadialReference;

          // 1)  Find the  best fold and accept it.
          float RepairedVelocity = GetBestFold(RadialReference, VEL[j], Nyquist);

          // a:  Accept the same value and mark as HC.
          if (RepairedVelocity == VEL[j])
          {
            // This is a perfect repair of the FPAZI.  Anchor on it.
            if (VDA[j] == (float)ProcessingFlag.LCAzimuthal || VDA[j] == (float)ProcessingFlag.FPAzimuthal)
            {
              VDA[j] = (float)ProcessingFlag.HighConfidence;
            }
            else if (VDA[j] == (float)ProcessingFlag.Unprocessed || VDA[j] == (float)ProcessingFlag.LCRadial)
            {
              // An unchanged Unprocessed or LCRadial gate becomes HighConfidence only if it also
              // matches the azimuthal reference.
              if (!float.IsNegativeInfinity(RefFA) && Math.Abs(VEL[j] - RefFA) < Nyquist * CutoffScore) VDA[j] = (float)ProcessingFlag.HighConfidence;
              else VDA[j] = (float)ProcessingFlag.LCRadial;
            }
            else if (VDA[j] == (float)ProcessingFlag.HighConfidence || VDA[j] == (float)ProcessingFlag.Missing)
            {
              throw new Exception("This literally should never haopen.");
            }
          }
          // b:  Repair the value and mark as LC Radial.
          else
          {
            // Azimuthal gates that need refolding are demoted to LCRadial.
            if (VDA[j] == (float)ProcessingFlag.LCAzimuthal || VDA[j] == (float)ProcessingFlag.FPAzimuthal)
            {
              VEL[j] = RepairedVelocity;
              VDA[j] = (float)ProcessingFlag.LCRadial;
            }
            else if (VDA[j] == (float)ProcessingFlag.Unprocessed || VDA[j] == (float)ProcessingFlag.LCRadial)
            {
              // The check uses the repaired value, and VEL is overwritten whatever flag results.
              if (!float.IsNegativeInfinity(RefFA) && Math.Abs(RepairedVelocity - RefFA) < Nyquist * CutoffScore)
                VDA[j] = (float)ProcessingFlag.HighConfidence;
              else VDA[j] = (float)ProcessingFlag.LCRadial;
              VEL[j] = RepairedVelocity;
            }
            else if (VDA[j] == (float)ProcessingFlag.HighConfidence || VDA[j] == (float)ProcessingFlag.Missing)
            {
              throw new Exception("This literally should never haopen.");
            }
          }
        }
      } // foreach (var j in initialSearchGates)
    } // Used to be DealiaseBatchMultiPass

    // The following methods compute the reference velocities, which we consider to be the 
    //   "consensus velocity" between redundant estimates.
    //   The redundant estimates are the triple checks: the GG->HOGG, and the consensus between the two to reinforce the decision.



    // The process starts seperately for each ray.  Each method returns the FP-corrected error.
    public static float GetFirstPassAzimuthalReferenceVelocity(float[][] PrvVEL, float[][] PrvVDA, int Gate,
      Int32 MaxM, float DiscontinuityThreshold)
    {
      // Search for alias errors in the azimuthal domain.
      for (int M = 0; M <= MaxM; M++)
      {
        // We need HC or FPAnchored data.
        if ((PrvVDA[M][Gate] != (float)ProcessingFlag.HighConfidence && PrvVDA[M][Gate] != (float)ProcessingFlag.FPAzimuthal) ||
            (PrvVDA[M + 1][Gate] != (float)ProcessingFlag.HighConfidence && PrvVDA[M + 1][Gate] != (float)ProcessingFlag.FPAzimuthal) ||
            (PrvVDA[M + 2][Gate] != (float)ProcessingFlag.HighConfidence && PrvVDA[M + 2][Gate] != (float)ProcessingFlag.FPAzimuthal))
        {
          // Skip it.
        }
        // If this gate is within a Nyquist interval of its hot girlfriend, we can make an alias avg.
        else if (Math.Abs(PrvVEL[M][Gate] - PrvVEL[M + 1][Gate]) < DiscontinuityThreshold &&
            Math.Abs(PrvVEL[M + 1][Gate] - PrvVEL[M + 2][Gate]) < DiscontinuityThreshold)
        {
          return (PrvVEL[M][Gate] + PrvVEL[M + 1][Gate] + PrvVEL[M + 2][Gate]) / 3f;
        }
      }
      // If we didn't find data, this implies the azimuthal average is bad.
      // We return negative infinity.
      return float.NegativeInfinity;
    }
    public static float GetMultipassAzimuthalReferenceVelocity(float[][] PrvVEL, float[][] PrvVDA, int Gate,
      Int32 MaxM, float DiscontinuityThreshold, out Int32 FoundM)
    {
      // Search for alias errors in the azimuthal domain.
      for (int M = 0; M <= MaxM; M++)
      {
        // We need HC data.
        if ((PrvVDA[M][Gate] != (float)ProcessingFlag.HighConfidence && PrvVDA[M][Gate] != (float)ProcessingFlag.FPAzimuthal) ||
            (PrvVDA[M + 1][Gate] != (float)ProcessingFlag.HighConfidence && PrvVDA[M + 1][Gate] != (float)ProcessingFlag.FPAzimuthal) ||
            (PrvVDA[M + 2][Gate] != (float)ProcessingFlag.HighConfidence && PrvVDA[M + 2][Gate] != (float)ProcessingFlag.FPAzimuthal))
          continue;

        // If this gate is within a Nyquist interval of its girlfriend, make average.
        if (Math.Abs(PrvVEL[M][Gate] - PrvVEL[M + 1][Gate]) < DiscontinuityThreshold &&
            Math.Abs(PrvVEL[M + 1][Gate] - PrvVEL[M + 2][Gate]) < DiscontinuityThreshold)
        {
          FoundM = M;
          return (PrvVEL[M][Gate] + PrvVEL[M + 1][Gate] + PrvVEL[M + 2][Gate]) / 3f;
        }
      }
      FoundM = -1;
      return float.NegativeInfinity;
    } // Only called until a HC anchor exists.

    public static float GetFirstPassRadialReferenceVelocity(float[] VEL, float[] VDA, Int32 inGate,
      Int32 SearchDirection, Int32 MaxM, float DiscontinuityThreshold)
    {
      // Search for alias errors in the azimuthal domain.
      for (int M = 0; M <= MaxM; M++)
      {
        // This gate, the V-Outer, and the V-Outer's right girlfrined.
        Int32 G = inGate + M * SearchDirection;
        Int32 Gm1 = G + SearchDirection;
        Int32 Gm2 = G + 2 * SearchDirection;
        Int32 Gm3 = G + 3 * SearchDirection;
        // Reaching either end of the ray ends the search at once with no reference.
        if (Gm1 < 0 || Gm2 < 0 || Gm3 < 0 || Gm1 >= VEL.Length || Gm2 >= VEL.Length || Gm3 >= VEL.Length)
          return float.NegativeInfinity;

        // We need HC data.
        if ((VDA[Gm3] != (float)ProcessingFlag.HighConfidence && VDA[Gm3] != (float)ProcessingFlag.FPAzimuthal) ||
            (VDA[Gm2] != (float)ProcessingFlag.HighConfidence && VDA[Gm2] != (float)ProcessingFlag.FPAzimuthal) ||
            (VDA[Gm1] != (float)ProcessingFlag.HighConfidence && VDA[Gm1] != (float)ProcessingFlag.FPAzimuthal))
          continue;

        // If the outer pair and the inner pair make sense we have previously dealiased the inner pair.
        if (Math.Abs(VEL[Gm3] - VEL[Gm2]) < DiscontinuityThreshold &&
            Math.Abs(VEL[Gm2] - VEL[Gm1]) < DiscontinuityThreshold)
        {
          return (VEL[Gm1] + VEL[Gm2] + VEL[Gm3]) / 3f;
        }
      }
      return float.NegativeInfinity;
    }
    public static float GetMultipassRadialReferenceVelocity(float[] VEL, float[] VDA, Int32 inGate,
      Int32 SearchDirection, Int32 MaxM, float DiscontinuityThreshold, out Int32 MFound)
    {
      // Search for alias errors in the azimuthal domain.
      for (int M = 0; M <= MaxM; M++)
      {
        // This gate, the V-Outer, and the V-Outer's right girlfrined.
        Int32 G = inGate + M * SearchDirection;
        Int32 Gm1 = G + SearchDirection;
        Int32 Gm2 = G + 2 * SearchDirection;
        Int32 Gm3 = G + 3 * SearchDirection;
        if (Gm1 < 0 || Gm2 < 0 || Gm3 < 0 || Gm1 >= VEL.Length || Gm2 >= VEL.Length || Gm3 >= VEL.Length)
        {
          MFound = -1;
          return float.NegativeInfinity;
        }

        // We need HC data.
        if ((VDA[Gm3] != (float)ProcessingFlag.HighConfidence && VDA[Gm3] != (float)ProcessingFlag.FPAzimuthal) ||
            (VDA[Gm2] != (float)ProcessingFlag.HighConfidence && VDA[Gm2] != (float)ProcessingFlag.FPAzimuthal) ||
            (VDA[Gm1] != (float)ProcessingFlag.HighConfidence && VDA[Gm1] != (float)ProcessingFlag.FPAzimuthal))
          continue;

        // If the outer pair and the inner pair make sense we have previously dealiased the inner pair.
        if (Math.Abs(VEL[Gm3] - VEL[Gm2]) < DiscontinuityThreshold &&
            Math.Abs(VEL[Gm2] - VEL[Gm1]) < DiscontinuityThreshold)
        {
          MFound = M;
          return (VEL[Gm1] + VEL[Gm2] + VEL[Gm3]) / 3f;
        }
      }
      MFound = -1;
      return float.NegativeInfinity;
    }
    #region Helpers
    public static List<int> GetFirstPassInitialGateCandidates (float[] VEL, float[] VDA, 
      float[][] PrvVEL, float[][] PrvVDA,
      float GateSize, float DiscontinuityThreshold)
    {
      
      
      // Three passes builds the filter.
      var ConsecutiveHC = new int[VDA.Length];
      var ConsecutiveHC_R = new int[VDA.Length];

      // This gets all of the stand-alone MOD phenomenons.
      var ConsecutiveMiss = new int[VDA.Length];
      var ConsecutiveMiss_R = new int[VDA.Length];

      // Final filters.
      var ModularRadialAlign = new int[VDA.Length];
      var Filter_MissingData = new bool[VDA.Length];
      var Filter_Range = new bool[VDA.Length];
      var Filter_Modularity = new bool[VDA.Length];
      var Filter_FP_AziHC = new bool[VDA.Length];

      #region Constants
      int HCGatesForward = 2;
      // Counts the valid gates on each side out to about 5 km, e.g. 250 m gates give 20.
      int MissingGatesForward = (int)Math.Ceiling(5000d / GateSize);
      int Side = 1 + (2 * HCGatesForward);
      int Range = 1 + (2 * MissingGatesForward);
      #endregion

      #region Horizonal align of HC gates
      // Step 1a:
      // Add up the consecutive HC gates
      int ConsecHCFWD = 0;
      int ConsecMissFWD = 0;
      for (int j = 0; j < VDA.Length; j++)
      {
        // Counts are stored before the current gate is added, so each records only the gates
        // strictly before j.
        ConsecutiveHC[j] = ConsecHCFWD;
        ConsecutiveMiss[j] = ConsecMissFWD;

        // Despite the Miss names, these counters count consecutive non-missing gates and reset at
        // a missing gate.
        if (VDA[j] != (float)ProcessingFlag.Missing)
        {
          ConsecMissFWD++;
          if (VDA[j] == (float)ProcessingFlag.HighConfidence || VDA[j] == (float)ProcessingFlag.FPAzimuthal) ConsecHCFWD++;
          else ConsecHCFWD = 0;
        }
        else
        {
          ConsecHCFWD = 0;
          ConsecMissFWD = 0;
        }
      }

      int ConsecHCREV = 0;
      int ConsecMissREV = 0;
      for (int j = VDA.Length - 1; j >= 0; j--)
      {
        ConsecutiveHC_R[j] = ConsecHCREV;
        ConsecutiveMiss_R[j] = ConsecMissREV;

        if (VDA[j] != (float)ProcessingFlag.Missing)
        {
          ConsecMissREV++;
          if (VDA[j] == (float)ProcessingFlag.HighConfidence || VDA[j] == (float)ProcessingFlag.FPAzimuthal) ConsecHCREV++;
          else ConsecHCREV = 0;
        }
        else
        {
          ConsecMissREV = 0;
          ConsecHCREV = 0;
        }
      }

      // Step 1b:
      // Now for each gate, we check if they indeed have minimum backwards
      for (int j = 0; j < VDA.Length; j++)
      {
        if (VDA[j] != (float)ProcessingFlag.Missing)
        {
          if (ConsecutiveMiss[j] >= MissingGatesForward && ConsecutiveMiss_R[j] >= MissingGatesForward)
            Filter_Range[j] = true;

          if (VDA[j] == (float)ProcessingFlag.HighConfidence || VDA[j] == (float)ProcessingFlag.FPAzimuthal)
          {
            // Needs at least two HighConfidence or FPAzimuthal gates on each side, plus the gate
            // itself.
            if (ConsecutiveHC[j] >= HCGatesForward && ConsecutiveHC_R[j] >= HCGatesForward)
              Filter_MissingData[j] = true;
          }
        }
      }
      #endregion

      #region Vertical Align of HC gates
      // The next process is to check that the gates form a range chain.
      // Each above GG also has to be every within 1 nyquist interval.
      for (int j = 1; j < VEL.Length; j++)
      {
        if (VDA[j] != (float)ProcessingFlag.Missing && VDA[j - 1] != (float)ProcessingFlag.Missing &&
          Math.Abs(VEL[j] - VEL[j - 1]) > DiscontinuityThreshold)
        {
          // Marks a jump above the threshold between a gate and the one before it.
          ModularRadialAlign[j] = 1;
        }
      }
      // Step 2b:
      // Now sum up to the side for each radial.  Doing this performs a 'smearing' of the discontinuity filter
      // horizontally until we find a 'clear range' for two beam widths.
      int ModularSum = 0;
      // A sliding window of Side (5) gates is centered on j; Filter_Modularity holds only when
      // that window has no jumps.
      for (int j = 0; j < Side; j++) ModularSum += ModularRadialAlign[j];

      // Now we filter the points were we have suffcient nyquist range.
      for (int j = HCGatesForward; j < VDA.Length - HCGatesForward - 1; j++)
      {
        if (ModularSum == 0) Filter_Modularity[j] = true;
        ModularSum -= ModularRadialAlign[j - HCGatesForward];
        ModularSum += ModularRadialAlign[j + HCGatesForward + 1];
      }
      #endregion

      #region Align HC with a usable outer boundary.
      for (int j = 0; j < VDA.Length; j++)
      {
        // Needs previous rays 0 to 2 to be usable at this gate, so PrvVDA must hold at least three
        // rows.
        Filter_FP_AziHC[j] = (PrvVDA[0][j] == (float)ProcessingFlag.HighConfidence || PrvVDA[0][j] == (float)ProcessingFlag.FPAzimuthal) &&
          (PrvVDA[1][j] == (float)ProcessingFlag.HighConfidence || PrvVDA[1][j] == (float)ProcessingFlag.FPAzimuthal) &&
          (PrvVDA[2][j] == (float)ProcessingFlag.HighConfidence || PrvVDA[2][j] == (float)ProcessingFlag.FPAzimuthal);
      }
      #endregion

      // Final step:
      // Review the points that meet all conditions.  They may be used as keys in the multipass stage.
      var finalGates = new List<int>();


      // The algorithm depends on these decending.
      for (int j = VDA.Length - 1; j >= 0; j--)
      {
        if (Filter_MissingData[j] && Filter_Range[j] && Filter_Modularity[j] && Filter_FP_AziHC[j])
          finalGates.Add(j);
      }
      return finalGates;
    }
    /// <summary>
    /// Score per gate is the weighted sum of flags within M+3 gates on both sides, counting the
    /// gate itself once: HighConfidence 5, FPAzimuthal 3, LCAzimuthal 1, others 0.
    /// </summary>
    public static int[] GetMultipassConfidenceScores(float[] VDA, Int32 M)
    {
      var consec = new int[VDA.Length];
      var consec_r = new int[VDA.Length];
      var ret = new int[VDA.Length];

      Int32 GatesForward = M + 3;

      Int32 Sum = 0;
      for (int j = 0; j < VDA.Length; j++)
      {
        // Stored before this gate is added, so consec holds the window strictly before j.
        consec[j] = Sum;
        if (j - GatesForward >= 0)
        {
          switch (VDA[j - GatesForward])
          {
            case (float)ProcessingFlag.HighConfidence:
              Sum -= 5;
              break;
            case (float)ProcessingFlag.FPAzimuthal:
              Sum -= 3;
              break;
            case (float)ProcessingFlag.LCAzimuthal:
              Sum -= 1;
              break;
            default:
              break;
          }
        }

        switch (VDA[j])
        {
          case (float)ProcessingFlag.HighConfidence:
            Sum += 5;
            break;
          case (float)ProcessingFlag.FPAzimuthal:
            Sum += 3;
            break;
          case (float)ProcessingFlag.LCAzimuthal:
            Sum += 1;
            break;
          default:
            break;
        }
      }

      Sum = 0;
      for (int j = VDA.Length - 1; j >= 0; j--)
      {
        consec_r[j] = Sum;
        // Takes out gate j's own weight before recording j-1, so consec_r holds only gates
        // strictly after.
        switch (VDA[j])
        {
          case (float)ProcessingFlag.HighConfidence:
            Sum -= 5;
            break;
          case (float)ProcessingFlag.FPAzimuthal:
            Sum -= 3;
            break;
          case (float)ProcessingFlag.LCAzimuthal:
            Sum -= 1;
            break;
          default:
            break;
        }
        if (j + GatesForward < VDA.Length)
        {
          switch (VDA[j + GatesForward])
          {
            case (float)ProcessingFlag.HighConfidence:
              Sum += 5;
              break;
            case (float)ProcessingFlag.FPAzimuthal:
              Sum += 3;
              break;
            case (float)ProcessingFlag.LCAzimuthal:
              Sum += 1;
              break;
            default:
              break;
          }
        }
      }

      for (int j = 0; j < VDA.Length; j++)
      {
        ret[j] = consec[j] + consec_r[j];
        switch (VDA[j])
        {
          case (float)ProcessingFlag.HighConfidence:
            ret[j] += 5;
            break;
          case (float)ProcessingFlag.FPAzimuthal:
            ret[j] += 3;
            break;
          case (float)ProcessingFlag.LCAzimuthal:
            ret[j] += 1;
            break;
          default:
            break;
        }
      }



      return ret;
    }
    #endregion


  }
}
