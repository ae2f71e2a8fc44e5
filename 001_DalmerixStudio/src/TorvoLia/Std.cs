namespace TorvoLia {
    /// <summary>
    /// Planning clearances and minimum dimensions, in millimetres.
    /// </summary>
    public static class Std {
        /// <summary>
        /// The Min values are hard residential minimums and the Rec values are typical design
        /// values. Each Min must stay ≤ its Rec.
        /// </summary>
        public const double WcCenterMin = 381, WcCenterRec = 457, LavCenterMin = 381, LavCenterRec = 508;           // hard residential min / typical design
        public const double FixFrontMin = 533, FixFrontRec = 760, AisleMin = 900, AisleRec = 1065;
        public const double SinkLandMin = 300, SinkLandRec = 457, StoveLand = 300;
        // Relaxed minima for tight kitchens
        public const double AisleTight = 800, SinkLandTight = 50, WcCenterTight = 330, FixFrontTight = 450;
        /// <summary>
        /// The work triangle's total perimeter limit. Each leg should stay between LegMin and
        /// LegMax, and three legs at LegMax add up to 8235, which exceeds this limit.
        /// </summary>
        public const double TriMax = 7925;                                                                          // work-triangle max
        public const double LegMin = 1220, LegMax = 2745;                                                           // work-triangle leg range
        public const double BedSide = 600, BedFoot = 600, BedFootRec = 900;                                         // bed side / foot clearance
        public const double WardrobeFrontMin = 600, WardrobeFrontRec = 900;                                         // front clearance
        public const double DineEdgeMin = 900, DineEdgeRec = 1100;                                                  // chair-pushback to wall
        public const double CoffeeGap = 450, Walk = 600, WalkRec = 900;                                             // occupants' clear width
    }
}
