/*
 * Holds the fixed description of one tunable device setting: property key, display name,
 * description text, default value, allowed range and an inverted flag, all set in the constructor
 * and exposed only through getters.
 */
using System;

    /// <summary>
    /// Composite class that encapsulates the data around a configurable parameter on a <code>PointerInputDevice</code>.
    /// </summary>
    public class PointerInputDeviceParameter
    {

        private string m_propertyName;
        private string m_displayName;
        private string m_description;
        private double m_defaultValue;
        private Range<double> m_range;
        private bool m_inverted;

        /// <summary>
        /// Defaults inverted to false.
        /// </summary>
        public PointerInputDeviceParameter(string propertyName, string displayName, string description,
            double defaultValue, Range<double> range)
            : this(propertyName, displayName, description, defaultValue, range, false)
        {
        }

        public PointerInputDeviceParameter(string propertyName, string displayName, string description,
            double defaultValue, Range<double> range, bool inverted)
        {
            this.m_propertyName = propertyName;
            this.m_displayName = displayName;
            this.m_description = description;
            this.m_defaultValue = defaultValue;
            this.m_range = range;
            this.m_inverted = inverted;
        }

        public string getPropertyName()
        {
            return this.m_propertyName;
        }

        public string getDisplayName()
        {
            return this.m_displayName;
        }

        public string getDescription()
        {
            return this.m_description;
        }

        public double getDefaultValue()
        {
            return this.m_defaultValue;
        }

        public Range<double> getRange()
        {
            return this.m_range;
        }

        public bool isInverted()
        {
            return this.m_inverted;
        }

        /// <summary>
        /// Hashes only the display name, matching Equals: 31 for a null name, otherwise 31 plus the
        /// string's hash.
        /// </summary>
        public override int GetHashCode()
        {
            int prime = 31;
            int result = 1;
            result = prime * result + ((m_displayName == null) ? 0 : m_displayName.GetHashCode());
            return result;
        }

        /// <summary>
        /// Two parameters are equal when they have the exact same runtime type and display name,
        /// even if property name, range or default differ; two null names also match, so a HashSet
        /// keeps only one of them.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;
            if (obj == null)
                return false;
            if (GetType() != obj.GetType())
                return false;
            PointerInputDeviceParameter other = (PointerInputDeviceParameter)obj;
            if (m_displayName == null)
            {
                if (other.m_displayName != null)
                    return false;
            }
            else if (!m_displayName.Equals(other.m_displayName))
                return false;

            return true;
        }
    }
