namespace Dalmerix.Studio {
    /// <summary>
    /// K selects how many of the points A..D a segment uses.
    /// </summary>
    public struct PdfSeg {
        public byte K;
        public double Ax;
        public double Ay;
        public double Bx;
        public double By;
        public double Cx;
        public double Cy;
        public double Dx;
        public double Dy;
    }
}
