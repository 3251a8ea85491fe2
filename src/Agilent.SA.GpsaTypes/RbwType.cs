namespace Agilent.SA.GpsaTypes
{
   /// <summary>Resolution bandwidth filter types of the services (see RbwTypeRule)</summary>
   public enum RbwType
   {
      /// <summary>
      /// Members take values 0 upward in this order, so inserting or reordering them renumbers the
      /// rest.
      /// </summary>
      Gauss_0_1,
      Gauss_0_3,
      Gauss_0_6,
      Gauss_PCT99,
      FlatTop_5,
      CISPR_EMI,
      MIL_STD_461,
   }
}
