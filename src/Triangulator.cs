/*
 * Triangulates a simple polygon by ear clipping. Triangulate puts the vertex indices in
 * counter-clockwise order using the signed Area, then walks consecutive triples of the remaining
 * vertices. Whenever Snip accepts a convex corner with no other remaining vertex inside it, the
 * triangle is emitted and its middle vertex is removed. The output indices refer to the caller's
 * original points array.
 */
using System.Collections.Generic;
using UnityEngine;

public class Triangulator
{
    public Triangulator()
    {
    }

    public static List<int> Triangulate( Vector2[] points )
    {
        List<int> indices = new List<int>();

        int n = points.Length;
        if ( n < 3 )
        {
            return indices;
        }

        // Vertex numbers are stored as ushort, which limits the input to 65536 points.
        ushort[] V = new ushort[n];
        // Positive signed area means counter-clockwise. A clockwise outline is read back to front
        // so that clipping always sees counter-clockwise order.
        if ( Area( points ) > 0 )
        {
            for ( ushort v = 0; v < n; v++ )
            {
                V[v] = v;
            }
        }
        else
        {
            for ( ushort v = 0; v < n; v++ )
            {
                V[v] = (ushort)(n - 1 - v);
            }
        }

        int nv = n;
        // count limits attempts without progress. After 2 * nv failed triples the input is treated
        // as not simple, and the triangles found so far are returned.
        int count = 2 * nv;
        for ( int v = nv - 1; nv > 2; )
        {
            if ( (count--) <= 0 )
            {
                return indices;
            }
            // u, v and w are consecutive positions in V that wrap to 0. Because v starts at nv -
            // 1, the first triple is (nv - 1, 0, 1).
            int u = v;
            if ( nv <= u )
            {
                u = 0;
            }
            v = u + 1;
            if ( nv <= v )
            {
                v = 0;
            }
            int w = v + 1;
            if ( nv <= w )
            {
                w = 0;
            }

            if ( Snip( points, u, v, w, nv, V ) )
            {
                ushort a, b, c;
                a = V[u];
                b = V[v];
                c = V[w];
                indices.Add( a );
                indices.Add( b );
                indices.Add( c );
                // Shifting the tail down removes the ear's middle vertex from the remaining
                // polygon.
                for ( int s = v, t = v + 1; t<nv; s++, t++)
                {
                    V[s] = V[t];
                }
                --nv;
                // Each successful clip resets the attempt budget for the smaller polygon.
                count = 2 * nv;
            }
        }

        // Reversing the whole list turns each a,b,c into c,b,a, which flips every triangle's
        // winding to clockwise and also reverses the triangle order.
        indices.Reverse();

        return indices;
    }

    /// <summary>
    /// Shoelace formula, positive for counter-clockwise order. The unit square
    /// (0,0),(1,0),(1,1),(0,1) sums to 0 + 0 + 1 + 1 = 2, which halves to an area of 1.
    /// </summary>
    static float Area( Vector2[] points )
    {
        int n = points.Length;
        float A = 0.0f;
        for ( int p = n - 1, q = 0; q<n; p = q++)
        {
            Vector2 pVal = points[p];
            Vector2 qVal = points[q];
            A += pVal.x * qVal.y - qVal.x * pVal.y;
        }
        return (A * 0.5f);
    }

    static bool Snip( Vector2[] points, int u, int v, int w, int n, ushort[] V )
    {
        int p;
        Vector2 A = points[V[u]];
        Vector2 B = points[V[v]];
        Vector2 C = points[V[w]];
        // Cross product of AB and AC. A value below Mathf.Epsilon means the corner is reflex or
        // collinear, so it cannot be an ear.
        if ( Mathf.Epsilon > (((B.x - A.x) * (C.y - A.y)) - ((B.y - A.y) * (C.x - A.x))) )
        {
            return false;
        }
        // Only the first n entries of V, the vertices still in the polygon, are tested.
        for ( p = 0; p<n; p++ )
        {
            if ( (p == u) || (p == v) || (p == w) )
            {
                continue;
            }
            Vector2 P = points[V[p]];
            if ( InsideTriangle( A, B, C, P ) )
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Point-in-triangle test using the cross product of each edge with the point, for a
    /// counter-clockwise triangle.
    /// </summary>
    static bool InsideTriangle( Vector2 A, Vector2 B, Vector2 C, Vector2 P )
    {
        float ax = C.x - B.x;
        float ay = C.y - B.y;
        float bx = A.x - C.x;
        float by = A.y - C.y;
        float cx = B.x - A.x;
        float cy = B.y - A.y;
        float apx = P.x - A.x;
        float apy = P.y - A.y;
        float bpx = P.x - B.x;
        float bpy = P.y - B.y;
        float cpx = P.x - C.x;
        float cpy = P.y - C.y;

        float aCROSSbp, cCROSSap, bCROSScp;

        aCROSSbp = ax * bpy - ay * bpx;
        cCROSSap = cx * apy - cy * apx;
        bCROSScp = bx * cpy - by * cpx;

        // A point on an edge or at a corner counts as inside, so a remaining vertex that only
        // touches the candidate ear still blocks it.
        return ((aCROSSbp >= 0.0f) && (bCROSScp >= 0.0f) && (cCROSSap >= 0.0f));
    }
}
