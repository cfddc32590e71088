/*
 * Keeps an axis-aligned box as min and max corners, grows it point by point after Invalidate, and
 * gives its center and an inclusive X/Y containment test that ignores Z.
 */
namespace rage.ShorelineCompiler
{
    class BoundingBoxHelper : Vector3
    {
        private Vector3 m_min;
        private Vector3 m_max;

        /// <summary>
        /// Starts as a zero box at the origin; call Invalidate before growing from points so the
        /// origin is not kept inside.
        /// </summary>
        public BoundingBoxHelper()
        {
            m_min = new Vector3(0, 0, 0);
            m_max = new Vector3(0, 0, 0);
        }

        public void Set(Vector3 min, Vector3 max)
        {
            m_min = min;
            m_max = max;
        }

        public void GrowPoint(Vector3 point)
        {
            m_min = Min(point, m_min);
            m_max = Max(point, m_max);
        }

        public Vector3 GetMin()
        {
            return this.m_min;
        }

        public Vector3 GetMax()
        {
            return this.m_max;
        }

        public Vector3 GetCenter()
        {
            // Midpoint on each axis, e.g. min (0,0,0) and max (10,4,2) give (5,2,1).
            float x = (m_max.GetX() + m_min.GetX()) * 0.5f;
            float y = (m_max.GetY() + m_min.GetY()) * 0.5f;
            float z = (m_max.GetZ() + m_min.GetZ()) * 0.5f;

            return new Vector3(x, y, z);
        }

        public void Invalidate()
        {
            // MaxValue in min and MinValue (the most negative float) in max, so the first
            // GrowPoint sets both corners to that point.
            m_min.SetX(float.MaxValue);
            m_min.SetY(float.MaxValue);
            m_min.SetZ(float.MaxValue);

            m_max.SetX(float.MinValue);
            m_max.SetY(float.MinValue);
            m_max.SetZ(float.MinValue);
        }

        public bool ContainsPointFlat(Vector3 point)
        {
            // Edges count as inside, so a point on a border shared by two boxes is contained by
            // both.
            return IsGreaterThanOrEqualAllFlat(point, m_min) && IsLessThanOrEqualAllFlat(point, m_max);
        }

        private bool IsGreaterThanOrEqualAllFlat(Vector3 point, Vector3 point2)
        {
            if (point.GetX() >= point2.GetX() && point.GetY() >= point2.GetY())
            {
                return true;
            }
            return false;
        }

        private bool IsLessThanOrEqualAllFlat(Vector3 point, Vector3 point2)
        {
            // True when point is at most point2 on both X and Y.
            if (point2.GetX() >= point.GetX() && point2.GetY() >= point.GetY())
            {
                return true;
            }
            return false;
        }
    }
}
