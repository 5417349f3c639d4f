/*
 * Represents a connector between two canvas items, named by SourceID and SinkID, as a list of
 * CanvasLine segments sharing one PixelUnit. Length and the object hit tests fan out over those
 * segments. IsCrossedObjects walks a FlowCanvas's children, testing each element's area and each
 * item's outgoing relationships. GetDataObject and SetObjectData wrap the per-line dictionaries
 * together with the endpoint IDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
namespace RalraRa
{
    public class CanvasRelationship
    {
        /// <summary>
        /// This cell size is handed to each line created by SetObjectData; changing it later does
        /// not alter lines already built.
        /// </summary>
        public double PixelUnit;
        /// <summary>
        /// IsCrossedRelationship treats the first line's start and the last line's end as the
        /// connector's endpoints.
        /// </summary>
        public List<CanvasLine> Lines = new List<CanvasLine>();

        public bool IsSecondary = true;
        public string SourceID = "";
        public string SinkID = "";

        public CanvasRelationship(double pixelUnit, params CanvasLine[] lines)
        {
            PixelUnit = pixelUnit;
            Lines.AddRange(lines);
        }
        /// <summary>
        /// Sums each segment's grid-rounded length; an empty list gives 0.
        /// </summary>
        public double Length()
        {
            double length = 0;
            foreach (var line in Lines)
            {
                length += line.Length();
            }
            return length;
        }

        /// <summary>
        /// Returns true at the first hit. Each FrameworkElement child is tested against this
        /// connector's segments. For FlowCanvasItem children, each outgoing relationship not in
        /// ignores is then compared by endpoints, so ignores must be non-null once any item has
        /// outgoing relationships.
        /// </summary>
        public bool IsCrossedObjects(FlowCanvas canvas, List<CanvasRelationship> ignores)
        {
            foreach (var o in canvas.Children)
            {
                if (o is FrameworkElement item)
                {
                    if (IsCrossedObject(item))
                    {
                        return true;
                    }
                }
                if (o is FlowCanvasItem item2)
                {
                    var relationships = item2.GetRelationshipsOut();
                    if (relationships != null && relationships.Count > 0)
                    {
                        foreach (var o2 in relationships)
                        {
                            if (!ignores.Contains(o2))
                            {
                                if (IsCrossedRelationship(o2))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        public bool IsCrossedObject(FrameworkElement item)
        {
            foreach (var line in Lines)
            {
                if (line.IsCrossedObject(item))
                {
                    return true;
                }
            }
            return false;
        }

        public bool IsCrossedObject(Rect rect)
        {
            foreach (var line in Lines)
            {
                if (line.IsCrossedObject(rect))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// This is not a geometric crossing test: two different connectors count as crossed only
        /// when they join the same two points, in either order, compared exactly. For example,
        /// (0,0)→(20,30) matches (20,30)→(0,0). A connector never matches itself, and an empty line
        /// list on either side gives false.
        /// </summary>
        public bool IsCrossedRelationship(CanvasRelationship relationship)
        {
            if (this == relationship)
            {
                return false;
            }
            var linesA = Lines;
            var linesB = relationship.Lines;
            var lineA = linesA.FirstOrDefault();
            if (lineA != null)
            {
                var a = lineA.GetStart();
                var lineA2 = linesA.LastOrDefault();
                if (lineA2 != null)
                {
                    var b = lineA2.GetEnd();
                    var lineB = linesB.FirstOrDefault();

                    if (lineB != null)
                    {
                        var c = lineB.GetStart();
                        var lineB2 = linesB.LastOrDefault();
                        if (lineB2 != null)
                        {
                            var d = lineB2.GetEnd();
                            if (a.Equals(c) && b.Equals(d))
                            {
                                return true;
                            }
                            else if (a.Equals(d) && b.Equals(c))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        public Dictionary<string, object> GetDataObject()
        {
            // Writes the endpoint IDs under source and target, and each segment through
            // CanvasLine.GetDataObject.
            return new Dictionary<string, object>()
            {
                { "source", SourceID },
                { "target", SinkID },
                { "lines", Lines.Select(o=>o.GetDataObject()).ToList() }
            };
        }

        public void SetObjectData(Dictionary<string, object> data)
        {
            // Adds to Lines without clearing it, so loading twice duplicates the segments. The
            // lines entry must be a List<object>; each dictionary in it becomes a new line and
            // anything else is skipped.
            if (data.ContainsKey("source"))
            {
                var value = data["source"];
                if (value is string s)
                {
                    SourceID = s;
                }
            }
            if (data.ContainsKey("target"))
            {
                var value = data["target"];
                if (value is string s)
                {
                    SinkID = s;
                }
            }
            if (data.ContainsKey("lines"))
            {
                if (data["lines"] is List<object> dicts)
                {
                    foreach (var v in dicts)
                    {
                        if (v is Dictionary<string, object> dict_l)
                        {
                            // Starts as Horizontal with Direction true; Direction stays true if
                            // the saved entry lacks it, and CanvasLine.SetObjectData sets
                            // orientation itself.
                            var line = new CanvasLine(LineOrientation.Horizontal, true, PixelUnit);
                            line.SetObjectData(dict_l);
                            Lines.Add(line);
                        }
                    }
                }
            }
        }
    }
}
