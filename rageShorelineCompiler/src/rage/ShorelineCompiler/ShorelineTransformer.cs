/*
 * Fills in the four quad index entries of a shoreline settings element: the points become
 * vertices, their bounds are split in X and Y into four equal quadrants, and each quadrant's entry
 * gets the index of a vertex inside it. This runs only when FirstQuadIndex is "-1" and then
 * returns the updated element; otherwise Result stays null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using rage.ToolLib.Logging;
using rage.Transform;

namespace rage.ShorelineCompiler
{
    [CanTransform("ShoreLinePoolAudioSettings")]
    public class ShorelineTransformer : ITransformer
    {

        /// <summary>
        /// Arguments are ignored; initialisation only logs and always reports success.
        /// </summary>
        public bool Init(ILog log, params string[] args)
        {
            log.Information("ShorelinePoolTransformer init");
            return true;
        }

        public TransformResult Transform(ILog log, XElement element)
        {
            TransformResult ret = new TransformResult { Result = null };

            BoundingBoxHelper gatherBounds = new BoundingBoxHelper();
            // Without this, the constructor's zero box would be widened rather than replaced, e.g.
            // points (5,5) and (7,9) would give bounds (0,0)-(7,9).
            gatherBounds.Invalidate();

            //use Instance nodes, falling back to ShoreLinePoints nodes (for legacy)
            IEnumerable<XElement> points = element.Element("ShoreLinePoints").Elements("Instance");
            if (points.Count() == 0)
            {
                points = element.Elements("ShoreLinePoints");
            }

            List<Vector3> vertices = new List<Vector3>();
            // Document order is kept, so an index i written below names the i-th point node.
            vertices.AddRange(points.Select(sp => Vector3.Create(sp)));

            for (int i = 0; i < vertices.Count(); i++)
            {
                gatherBounds.GrowPoint(vertices[i]);
            }

            // check if quad indices need computing - if FirstQuadIndex = -1, we need to compute it for all quad indices
            XElement FirstQuadIndex = element.Element("FirstQuadIndex");
            XElement SecondQuadIndex = element.Element("SecondQuadIndex");
            XElement ThirdQuadIndex = element.Element("ThirdQuadIndex");
            XElement FourthQuadIndex = element.Element("FourthQuadIndex");

            // A missing FirstQuadIndex or any other value skips the computation and leaves Result
            // null.
            if (FirstQuadIndex != null && FirstQuadIndex.Value == "-1")
            {
                try
                {
                    #region Build four boundingboxes (quads)
                    // build quad bounds - take the bounds, - split it in 4 equal boxes
                    BoundingBoxHelper firstQuad = new BoundingBoxHelper();
                    // With bounds (0,0)-(10,8) and center (5,4): first is [0,5]x[0,4], second
                    // [5,10]x[0,4], third [5,10]x[4,8], fourth [0,5]x[4,8]; Z plays no part in the
                    // flat tests.
                    firstQuad.Set(gatherBounds.GetMin(), gatherBounds.GetCenter());

                    BoundingBoxHelper secondQuad = new BoundingBoxHelper();
                    Vector3 min = new Vector3(gatherBounds.GetCenter().GetX(), gatherBounds.GetMin().GetY(), gatherBounds.GetMin().GetZ());
                    Vector3 max = new Vector3(gatherBounds.GetMax().GetX(), gatherBounds.GetCenter().GetY(), gatherBounds.GetMin().GetZ());
                    secondQuad.Set(min, max);

                    BoundingBoxHelper thirdQuad = new BoundingBoxHelper();
                    thirdQuad.Set(gatherBounds.GetCenter(), gatherBounds.GetMax());

                    BoundingBoxHelper fourthQuad = new BoundingBoxHelper();
                    min = new Vector3(gatherBounds.GetMin().GetX(), gatherBounds.GetCenter().GetY(), gatherBounds.GetMin().GetZ());
                    max = new Vector3(gatherBounds.GetCenter().GetX(), gatherBounds.GetMax().GetY(), gatherBounds.GetMin().GetZ());
                    fourthQuad.Set(min, max);

                    #endregion

                    // The first quad keeps its first vertex, each other quad its last; a quad with
                    // no vertex keeps its old value.
                    for (int i = 0; i < vertices.Count(); i++)
                    {
                        Vector3 v = new Vector3(vertices[i].GetX(), vertices[i].GetY(), 0);

                        // check through all quads in order
                        if (firstQuad.ContainsPointFlat(v) && FirstQuadIndex.Value == "-1")
                        {
                            element.Element("FirstQuadIndex").SetValue(i);
                            continue;
                        }

                        if (secondQuad.ContainsPointFlat(v))
                        {
                            element.Element("SecondQuadIndex").SetValue(i);
                            continue;
                        }

                        if (thirdQuad.ContainsPointFlat(v))
                        {
                            element.Element("ThirdQuadIndex").SetValue(i);
                            continue;

                        }

                        if (fourthQuad.ContainsPointFlat(v))
                        {
                            element.Element("FourthQuadIndex").SetValue(i);
                        }
                    }

                    // Reached only if the loop completes; an exception is logged and leaves Result
                    // null, though the element may already hold some updated indices.
                    ret.Result = element;
                }
                catch (Exception ex)
                {
                    log.Exception(ex);
                }
            }

            return ret;
        }

        /// <summary>
        /// Nothing is held between calls, so there is nothing to release.
        /// </summary>
        public void Shutdown()
        {
        }
    }
}
