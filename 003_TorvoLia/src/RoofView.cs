/*
 * Data holder pairing a roof face or gable with depth, front flag, polygons and edges.
 */
using System.Collections.Generic;

namespace TorvoLia;

public class RoofView { public RoofFace Face; public RoofWall Gable; public double Depth; public bool Front;
    public List<List<double[]>> Polys = new(); public List<double[][]> Edges = new(); }
