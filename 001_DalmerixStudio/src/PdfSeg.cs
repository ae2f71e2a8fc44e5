namespace Dalmerix.Studio {
    /// <summary>
    /// Op selects how many of the points P0..P3 a segment uses.
    /// </summary>
    public struct PdfSeg {
        public byte Op;
        public double P0X;
        public double P0Y;
        public double P1X;
        public double P1Y;
        public double P2X;
        public double P2Y;
        public double P3X;
        public double P3Y;
    }
}
