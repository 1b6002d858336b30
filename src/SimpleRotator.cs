/*
 * Spins the object about Z by m_speed/60 degrees per frame, wrapping past 180.
 */
using UnityEngine;
using UnityEngine.UI;


public class SimpleRotator : MonoBehaviour
{
	public float m_speed;
	private float m_angle;
	
	private void Update()
	{
		m_angle += m_speed / 60f;
		if (m_angle > 180f)
			m_angle -= 360f;
		
		transform.localEulerAngles = new Vector3(0f, 0f, m_angle);
	}
}
