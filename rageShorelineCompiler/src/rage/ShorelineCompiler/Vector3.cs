/*
 * Holds a shoreline point as three floats, read from XML by Create, with per-axis Min and Max and
 * a getter and setter for each axis.
 */
using System;
using System.Xml.Linq;

namespace rage.ShorelineCompiler
{
    /// <summary>
    /// A point of a shoreline.
    /// </summary>
    class Vector3
    {
        private float m_x;
        private float m_y;
        private float m_z;

        /// <summary>
        /// Leaves all three components at 0, the float default.
        /// </summary>
        public Vector3()
        {
        }

        public Vector3(float x, float y, float z)
        {
            m_x = x;
            m_y = y;
            m_z = z;
        }

        /// <summary>
        /// Reads the point's X and Y elements, and Z where present (else 0).
        /// </summary>
        public static Vector3 Create(XElement element)
        {
            // A missing X or Y element makes the float cast throw, while the nullable cast turns a
            // missing Z into null, so Z falls back to 0.
            return new Vector3((float)element.Element("X"), (float)element.Element("Y"), (float?)element.Element("Z") ?? 0);
        }

        public static Vector3 Min(Vector3 a, Vector3 b)
        {
            // Works one axis at a time, so Min((1,5,0),(3,2,0)) is (1,2,0), which need not equal
            // either input.
            return new Vector3(Math.Min(a.m_x, b.m_x), Math.Min(a.m_y, b.m_y), Math.Min(a.m_z, b.m_z));
        }

        public static Vector3 Max(Vector3 a, Vector3 b)
        {
            return new Vector3(Math.Max(a.m_x, b.m_x), Math.Max(a.m_y, b.m_y), Math.Max(a.m_z, b.m_z));
        }

        public float GetX()
        {
            return m_x;
        }

        public float GetY()
        {
            return m_y;
        }

        public float GetZ()
        {
            return m_z;
        }

        public void SetX(float x)
        {
            m_x = x;
        }

        public void SetY(float y)
        {
            m_y = y;
        }

        public void SetZ(float z)
        {
            m_z = z;
        }
    }
}
