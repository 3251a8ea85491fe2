namespace Agilent.SA.GPSA
{
    /// <summary>
    /// Called when a count has been completed.
    /// </summary>
    public delegate void CountComplete();
}
