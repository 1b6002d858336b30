/*
 * Loads a PatchworkProject from XML, either on a worker thread driven by the DoImport coroutine or
 * synchronously through the static Import. Both set the culture to en-US, reset ProjectComponent's
 * guid map and set XmlMap's parse functions before reading, and parse only the first element as
 * the project. DoImport starts ThreadedImport, waits each frame until the worker clears
 * isThreadRunning, then runs deferred graphics work on the main thread. GetProject returns the
 * result afterwards, or null on failure.
 */
using UnityEngine;
using System.Collections;
using System.Xml;
using System.IO;
using System.Threading;
using System.Globalization;

public class XmlImporter : MonoBehaviour
{
	StringReader m_xmlFile;

	/// <summary>
	/// Written by the worker thread and read on the main thread.
	/// </summary>
	volatile PatchworkProject m_project;
	
	public XmlImporter()
	{
	}

	public PatchworkProject GetProject()
	{
		return m_project;
	}

	volatile bool isThreadRunning;

	void ThreadedImport()
	{
		// Only the worker thread's culture changes, and that thread ends when this method returns,
		// so nothing is restored.
		System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");

        ProjectComponent.ResetGuidMap();
        XmlMap<double,Vector3>.SetFromStringFunctions(double.Parse, XMLVector3.FromString);

		PatchworkProject project = null;

		try
		{
			using (XmlTextReader reader = new XmlTextReader(m_xmlFile))
			{
				reader.XmlResolver = null;
				reader.MoveToContent();
				do
				{
					switch (reader.NodeType)
					{
						case XmlNodeType.Element:
							if (project == null)
							{
								UnityEngine.Debug.Log("Parsing project xml - " + reader.NodeType.ToString() + " : " + reader.Name);
								
								project = new PatchworkProject();
								if (project.Import(reader))
								{
	                                project.PostLoad();

								}
								else
								{
									UnityEngine.Debug.LogError("Error parsing project xml - " + reader.NodeType.ToString() + " : " + reader.Name);
									project = null;
								}
							}
							else
							{
								UnityEngine.Debug.Log("Unexpected xml node - " + reader.NodeType.ToString() + " : " + reader.Name);
							}
							break;
						case XmlNodeType.Whitespace:
							break;
						default:
							UnityEngine.Debug.Log("Unexpected xml root node - " + reader.NodeType.ToString() + " : " + reader.Name);
							break;
					}
				} while (reader.Read());
			}
		}
		catch (System.Exception e)
		{
			// Malformed XML throws from the reader or a value parse; the import fails as a rejected
			// project does, so that DoImport stops waiting.
			UnityEngine.Debug.LogError("Error parsing project xml - " + e.Message);
			project = null;
		}

		// The result is published before the flag below is cleared, so DoImport never sees the
		// thread finished without its result.
		m_project = project;

		isThreadRunning = false;
	}
	
	public IEnumerator DoImport(StringReader xmlFile)
	{
		yield return new WaitForEndOfFrame();

		m_xmlFile = xmlFile;
		Util.SetMainThread();
		Thread importThread = new Thread(ThreadedImport);
		// Set before Start so the wait loop cannot see false before the worker has begun.
		isThreadRunning = true;
		importThread.Start();

		while (isThreadRunning)
		{
			yield return new WaitForEndOfFrame();
		}

        HoleGraphic.RunDeferred();
		// Deferred sprite sequences load one at a time: each LoadDeferred coroutine finishes
		// before the next is fetched, until GetNextDeferred returns null.
		for (;;)
		{
			SpriteSequenceGraphic nextSprite = SpriteSequenceGraphic.GetNextDeferred();
			if ( nextSprite == null )
			{
				break;
			}
			yield return StartCoroutine(nextSprite.LoadDeferred());
		}
	}

    /// <summary>
    /// Runs on the calling thread and lets exceptions propagate, while finally restores the
    /// caller's culture either way. StaticImport returns null on failure, and that null is returned
    /// as is.
    /// </summary>
    public static PatchworkProject Import(StringReader xmlFile)
	{
		System.Globalization.CultureInfo originalCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
		System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");

        ProjectComponent.ResetGuidMap();
        XmlMap<double, Vector3>.SetFromStringFunctions(double.Parse, XMLVector3.FromString);

		PatchworkProject project = null;

		try
		{
			using (XmlTextReader reader = new XmlTextReader(xmlFile))
			{
				reader.XmlResolver = null;
				reader.MoveToContent();
				do
				{
					switch (reader.NodeType)
					{
						case XmlNodeType.Element:
							if (project == null)
							{
								UnityEngine.Debug.Log( "Parsing project xml - "  + reader.NodeType.ToString() + " : " + reader.Name );

								project = PatchworkProject.StaticImport(reader);
								if (project == null)
								{
									UnityEngine.Debug.Log("Error parsing project xml - " + reader.NodeType.ToString() + " : " + reader.Name);
								}
							}
							else
							{
								UnityEngine.Debug.Log("Unexpected xml node - " + reader.NodeType.ToString() + " : " + reader.Name);
							}
							break;
						case XmlNodeType.Whitespace:
							break;
						default:
							UnityEngine.Debug.Log("Unexpected xml root node - " + reader.NodeType.ToString() + " : " + reader.Name);
							break;
					}
				} while (reader.Read());
			}
		}
		finally
		{
			System.Threading.Thread.CurrentThread.CurrentCulture = originalCulture;
		}

		return project;
	}
}
