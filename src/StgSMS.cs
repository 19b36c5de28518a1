namespace arxWorker
{
    /// <summary>
    /// The strategy of StgItemSMS. Its rules are not part of this program: it holds its items and
    /// trades nothing.
    /// </summary>
    public class StgSMS : StgBase
    {
    }
}
