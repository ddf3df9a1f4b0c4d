namespace SelmeVex.TeleService.RequesterClient.Core.Common.Ar
{
    /// <summary>
    /// An AR anchor projected to screen: position, anchor id, and a scale that grows as the
    /// camera comes closer to the anchor.
    /// </summary>
    public class ArAnchor
    {
        public ArAnchor(float x, float y, long id, float scale)
        {
            X = x;
            Y = y;
            Id = id;
            Scale = scale;
        }

        public float X { get; }

        public float Y { get; }

        public long Id { get; }

        public float Scale { get; }
    }
}
