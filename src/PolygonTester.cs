/*
 * Builds a fixed 12-point outline and triangulates it with Triangulator. The resulting mesh goes
 * both to a newly added MeshFilter and to the object's CanvasRenderer, using the inspector
 * material.
 */
using System.Collections.Generic;
using UnityEngine;

public class PolygonTester : MonoBehaviour
{
    public Material m_material;

    void Start()
    {
        // A 150 by 150 square with notches cut into its left and right sides between y = 50 and y
        // = 100. The outline is non-convex and runs clockwise.
        Vector2[] p = new Vector2[] {
            new Vector2(   0,   0 ),
            new Vector2(   0,  50 ),
            new Vector2(  50,  50 ),
            new Vector2(  50, 100 ),
            new Vector2(   0, 100 ),
            new Vector2(   0, 150 ),
            new Vector2( 150, 150 ),
            new Vector2( 150, 100 ),
            new Vector2( 100, 100 ),
            new Vector2( 100,  50 ),
            new Vector2( 150,  50 ),
            new Vector2( 150,   0 ) };
        // The same points divided by the 150 extent, so UVs span 0 to 1 across the shape.
        Vector2[] uv = new Vector2[] {
            new Vector2(   0,   0 ) / 150.0f,
            new Vector2(   0,  50 ) / 150.0f,
            new Vector2(  50,  50 ) / 150.0f,
            new Vector2(  50, 100 ) / 150.0f,
            new Vector2(   0, 100 ) / 150.0f,
            new Vector2(   0, 150 ) / 150.0f,
            new Vector2( 150, 150 ) / 150.0f,
            new Vector2( 150, 100 ) / 150.0f,
            new Vector2( 100, 100 ) / 150.0f,
            new Vector2( 100,  50 ) / 150.0f,
            new Vector2( 150,  50 ) / 150.0f,
            new Vector2( 150,   0 ) / 150.0f };
        // For 12 vertices a complete triangulation gives 10 triangles, that is 30 indices.
        List<int> tri = Triangulator.Triangulate( p );
        Vector3[] v = new Vector3[p.Length];
        for ( int i = 0; i < v.Length; ++i )
        {
            v[i] = new Vector3( p[i].x, p[i].y, 0 );
        }

        Mesh msh = new Mesh();
        msh.name = "MyMesh";
        msh.vertices = v;
        msh.triangles = tri.ToArray();
        msh.uv = uv;
        msh.RecalculateNormals();
        msh.RecalculateBounds();

        MeshFilter mf = gameObject.AddComponent(typeof(MeshFilter)) as MeshFilter;
        mf.mesh = msh;

        // Needs a CanvasRenderer already on this object; if GetComponent returns null, SetMesh
        // throws.
        CanvasRenderer cr = GetComponent<CanvasRenderer>();
        cr.SetMesh( msh );
        cr.SetMaterial( m_material, null );
    }
}
