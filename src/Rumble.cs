/*
 * Queues short timed rumble events through static calls on one component instance and ages them
 * every frame. Each preset adds an Event, or an Event plus a DelayedEvent for a second pulse.
 * Update advances each event by unscaled frame time and drops the ones whose timer has run out.
 * The static calls need Start to have run first, since Start creates the list and sets
 * s_theRumble.
 */
using System.Collections.Generic;
using UnityEngine;

public class Rumble : MonoBehaviour
{
    static Rumble s_theRumble;
    private List<Event> m_events;

    private class Event
    {
        protected float m_timer;
        protected float m_intensity;

        public Event(float intensity, float duration)
        {
            m_timer = duration;
            m_intensity = intensity;
        }
        /// <summary>
        /// The timer is cut before the test, so the frame that takes it to zero or below returns 0.
        /// For example, duration 0.05 with dt 0.02 gives intensity, intensity, then 0.
        /// </summary>
        public virtual float Update(float dt)
        {
            m_timer -= dt;
            if (m_timer <= 0.0f)
            {
                return 0.0f;
            }
            return m_intensity;
        }
        public virtual bool IsDone()
        {
            return (m_timer <= 0.0f);
        }
    }
    private class DelayedEvent : Event
    {
        float m_delay;

        public DelayedEvent(float intensity, float duration, float delay) : base(intensity, duration)
        {
            m_delay = delay;
        }
        /// <summary>
        /// During the delay the base timer does not move, so IsDone stays false. The frame that
        /// crosses zero still returns 0, so a delay of 0.1 at dt 0.016 starts the pulse on the
        /// eighth frame.
        /// </summary>
        public override float Update(float dt)
        {
            if (m_delay > 0.0f)
            {
                m_delay -= dt;
                return 0.0f;
            }

            return base.Update(dt);
        }
    };

    public static void Light()
    {
        s_theRumble.m_events.Add(new Event(0.1f, 0.05f));
    }

    public static void Medium()
    {
        s_theRumble.m_events.Add(new Event(0.2f, 0.075f));
    }

    public static void Heavy()
    {
        s_theRumble.m_events.Add(new Event(0.3f, 0.1f));
    }

    public static void MenuSuccess()
    {
        s_theRumble.m_events.Add(new Event(0.1f, 0.05f));
        s_theRumble.m_events.Add(new DelayedEvent(0.1f, 0.05f, 0.1f));
    }

    public static void MenuWarning()
    {
        s_theRumble.m_events.Add(new Event(0.2f, 0.075f));
        s_theRumble.m_events.Add(new DelayedEvent(0.1f, 0.05f, 0.1f));
    }

    public static void MenuError()
    {
        s_theRumble.m_events.Add(new Event(0.3f, 0.1f));
        s_theRumble.m_events.Add(new DelayedEvent(0.3f, 0.1f, 0.2f));
    }

    public static void MenuSlider()
    {
        s_theRumble.m_events.Add(new Event(0.1f, 0.05f));
    }

    private void Start()
    {
        m_events = new List<Event>();
        s_theRumble = this;
    }

    // Update is called once per frame
    void Update()
    {
        float intensity = 0.0f;
        float dt = Time.unscaledDeltaTime;

        // Removal waits until after the loop, because changing m_events inside its own foreach
        // would throw.
        List<Event> done = new List<Event>();
        foreach (Event e in m_events)
        {
            intensity += e.Update(dt);
            if (e.IsDone())
            {
                done.Add(e);
            }
        }
        foreach (Event e in done)
        {
            m_events.Remove(e);
        }
    }
}
