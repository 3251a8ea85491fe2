/*
 * Converts in both directions between an RbwShape plus Gaussian filter-bandwidth pair and the
 * single RbwType value. For the Gaussian shape, the filter bandwidth picks one of four Gaussian
 * types. FlatTop, Fft and Chirp each map to one fixed type, whatever the bandwidth. Any value
 * outside the handled cases throws ArgumentException.
 */
using System;
using System.Linq;

using Agilent.SA.Types;
using Agilent.SA.GpsaTypes;

namespace Agilent.SA.GPSA.Rules
{
   /// <summary>This class will pass the correct parameter to Service instances</summary>
   public class RbwTypeRule
   {
      // Convert from the instruments RbwShape and FilterBW settings to the Service instances need to specify
      public static RbwType ToRbwType(RbwShape shape, RbwFilterBw gaussType)
      {
         // The inner switch has no default, so this initial value is also the result when shape is
         // Gaussian but gaussType is none of the four listed values.
         RbwType newShape = RbwType.Gauss_0_1; // something needs to be assigned otherwise we get a compiler error
         switch (shape)
         {
            case RbwShape.Gaussian:
               {
                  // The bandwidth is read only here; for every other shape, gaussType has no
                  // effect on the result.
                  switch (gaussType)
                  {
                     case RbwFilterBw.F1_0:
                        newShape = RbwType.Gauss_0_1;
                        break;
                     case RbwFilterBw._3_0dB:
                        newShape = RbwType.Gauss_0_3;
                        break;
                     case RbwFilterBw._6dB:
                        newShape = RbwType.Gauss_0_6;
                        break;
                     case RbwFilterBw.PCT99:
                        newShape = RbwType.Gauss_PCT99;
                        break;
                  }
               }
               break;
            case RbwShape.FlatTop:
               newShape = RbwType.FlatTop_5;
               break;
            case RbwShape.Fft:
               newShape = RbwType.CISPR_EMI;
               break;
            case RbwShape.Chirp:
               newShape = RbwType.MIL_STD_461;
               break;
            // Undefined shape values, such as an integer cast to the enum, end up here.
            default:
               throw new ArgumentException("Bad Argument", "shape");
         }

         return newShape;
      }

      /// <summary>
      /// Uses the same mapping as the two-argument overload, but Gaussian always gives Gauss_0_1.
      /// For example, ToRbwShape(Gauss_0_3) yields Gaussian with _3_0dB, but passing back only the
      /// shape returns Gauss_0_1, so the bandwidth is lost.
      /// </summary>
      public static RbwType ToRbwType(RbwShape shape)
      {
         RbwType newShape;
         switch (shape)
         {
            case RbwShape.Gaussian:
               {
                  newShape = RbwType.Gauss_0_1; // default to "Gaussian" for "alias" legacy code
               }
               break;
            case RbwShape.FlatTop:
               newShape = RbwType.FlatTop_5;
               break;
            case RbwShape.Fft:
               newShape = RbwType.CISPR_EMI;
               break;
            case RbwShape.Chirp:
               newShape = RbwType.MIL_STD_461;
               break;
            default:
               throw new ArgumentException("Bad Argument", "shape");
         }

         return newShape;
      }

      /// <summary>
      /// Inverse of the two-argument ToRbwType: for each of the seven handled types, passing the
      /// two outputs back to it returns the input.
      /// </summary>
      public static void ToRbwShape(RbwType input, out RbwShape shape, out RbwFilterBw filterBW)
      {
         // An out parameter must be assigned on every path that returns. FlatTop_5, CISPR_EMI and
         // MIL_STD_461 leave it at F1_0.
         filterBW = RbwFilterBw.F1_0; 
         switch (input)
         {
            case RbwType.Gauss_PCT99: 
               {
                  shape = RbwShape.Gaussian;
                  filterBW = RbwFilterBw.PCT99;
               }
               break;
            case RbwType.Gauss_0_1: 
               {
                  shape = RbwShape.Gaussian;
                  filterBW = RbwFilterBw.F1_0;
               }
               break;
            case RbwType.Gauss_0_3: 
               {
                  shape = RbwShape.Gaussian;
                  filterBW = RbwFilterBw._3_0dB;
               }
               break;
            case RbwType.Gauss_0_6: 
               {
                  shape = RbwShape.Gaussian;
                  filterBW = RbwFilterBw._6dB;
               }
               break;
            case RbwType.FlatTop_5:
               shape = RbwShape.FlatTop;
               break;
            case RbwType.CISPR_EMI:
               shape = RbwShape.Fft;
               break;
            case RbwType.MIL_STD_461:
               shape = RbwShape.Chirp;
               break;
            default:
               throw new ArgumentException("Bad Argument", "input");
         }
      }
      
   }
}
