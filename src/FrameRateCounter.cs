/*
 * Shows frame rates from the last 60 unscaled frame times: the average rate and the rate of the
 * slowest frame.
 */
using UnityEngine;
using UnityEngine.UI;

public class FrameRateCounter : MonoBehaviour
{
    private const int s_numSample = 60;

    public Text m_textAvg;
    public Text m_textWorst;

    private float[] m_samples;
    private int m_numSample;
    private int m_nextSample;

	// Use this for initialization
	void Start () {
        m_samples = new float[s_numSample];
        m_numSample = 0;
        // Starting at -1 makes the first Update's increment write slot 0.
        m_nextSample = -1;
    }
	
	// Update is called once per frame
	void Update () {
        m_numSample++;
        if (m_numSample > s_numSample)
        {
            m_numSample = s_numSample;
        }
        m_nextSample++;
        if (m_nextSample >= s_numSample)
        {
            m_nextSample = 0;
        }
        m_samples[m_nextSample] = Time.unscaledDeltaTime;
        float worst;
        float avg = GetAverage(out worst);
        // Inverting the average delta gives frames per second: 0.02 s shows 50. The largest delta
        // gives the lowest rate.
        m_textAvg.text = "" + (1 / avg);
        m_textWorst.text = "" + (1 / worst);
    }

    private float GetAverage(out float worst)
    {
        // Update increments the count before calling here, so this guard only covers a direct call
        // with no samples.
        if (m_numSample == 0)
        {
            worst = 1f;
            return 1f;
        }

        float avg = 0f;
        worst = 0f;
        // Slots fill from 0 upward, so before the buffer wraps the first m_numSample slots are
        // exactly the written ones.
        for (int i = 0; i < m_numSample; i++)
        {
            if (m_samples[i] > worst)
            {
                worst = m_samples[i];
            }
            avg += m_samples[i];
        }
        return avg / m_numSample;
    }
}
