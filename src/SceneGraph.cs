/*
 * Holds a single Mesh and reports only that mesh's name as the list of mesh IDs.
 */
using UnityEngine;
using System.Collections.Generic;

public class SceneGraph
{
	Mesh m_mesh;
	
	public SceneGraph(Mesh mesh)
	{
		m_mesh = mesh;
	}

	void getChildMeshIDs(GameObject go)
	{
	}

	public List<string> getMeshIDs()
	{
		return new List<string>() { m_mesh.name };
	}
}
