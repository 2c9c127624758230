/*
 * Keeps a fixed-capacity set of text properties in two parallel arrays, where slot i of m_property
 * names the value in slot i of m_value and only the first m_nProperties slots are live. Names
 * match without regard to case. Values are stored as strings, and the typed query and update
 * overloads convert ints and bools on the way out and in. A missing name gives the caller's
 * default on query and false on update.
 */
using System;

namespace PelnoVo
{
    class PelnoVoPropertyBag
    {
        string[] m_property;
        string[] m_value;
        int m_nProperties;
        int m_maxProperties;

        public PelnoVoPropertyBag()
        {
            // Default capacity: once 100 distinct names are held, add refuses new ones.
            m_maxProperties = 100;
            m_nProperties = 0;
            m_property = new string[m_maxProperties];
            m_value = new string[m_maxProperties];
        }

        public PelnoVoPropertyBag(int nProperties)
        {
            // Capacity is fixed here and never grows; with 0, every add of a new name returns
            // false.
            m_maxProperties = nProperties;
            m_nProperties = 0;
            m_property = new string[m_maxProperties];
            m_value = new string[m_maxProperties];
        }

        public int size { get { return m_nProperties; } }
        public bool add(string a_property, string a_value)
        {
            // An existing name in any case is overwritten in place and keeps its first spelling,
            // so add inserts or replaces and never creates duplicates.
            for (int i = 0; i < m_nProperties; i++)
            {
                if (string.Compare(a_property, m_property[i], true) == 0)
                {
                    m_value[i] = a_value;
                    return true;
                }
            }
            // Reached only for a new name; a full bag rejects it and stays unchanged.
            if (m_nProperties >= m_maxProperties)
            {
                return false;
            }
            lock (this)
            {
                m_property[m_nProperties] = a_property;
                m_value[m_nProperties] = a_value;
                m_nProperties++;
            }
            return true;
        }

        public bool remove(string a_property)
        {
            int i;
            lock (this)
            {
                for (i = 0; i < m_nProperties; i++)
                {
                    if (string.Compare(a_property, m_property[i], true) == 0)
                    {
                        // The last live pair moves into the freed slot, so order is not kept:
                        // removing a from a,b,c leaves c,b. Removing the last slot only lowers the
                        // count.
                        if (i + 1 == m_nProperties)
                        {
                            m_nProperties--;
                            break;
                        }
                        m_nProperties--;
                        m_property[i] = m_property[m_nProperties];
                        m_value[i] = m_value[m_nProperties];
                        break;
                    }
                }
            }
            // Returns true whether or not the name was found.
            return true;
        }


        public string query(string a_property, string a_default)
        {
            for (int i = 0; i < m_nProperties; i++)
            {
                if (string.Compare(a_property, m_property[i], true) == 0)
                {
                    return m_value[i];
                }
            }
            return a_default;
        }


        public int query(string a_property, int a_default)
        {
            for (int i = 0; i < m_nProperties; i++)
            {
                if (string.Compare(a_property, m_property[i], true) == 0)
                {
                    // Text such as "25" becomes 25; non-numeric text makes Convert.ToInt32 throw
                    // FormatException instead of returning the default.
                    return System.Convert.ToInt32(m_value[i]);
                }
            }
            return a_default;
        }

        public bool query(string a_property, bool a_default)
        {
            for (int i = 0; i < m_nProperties; i++)
            {
                if (string.Compare(a_property, m_property[i], true) == 0)
                {
                    // Reads back what update(string, bool) stores, "True" or "False".
                    return System.Convert.ToBoolean(m_value[i]);
                }
            }
            return a_default;
        }

        
        /// <summary>
        /// Unlike add, the update overloads never create a property.
        /// </summary>
        public bool update(string a_property, string a_value)
        {
            for (int i = 0; i < m_nProperties; i++)
            {
                if (string.Compare(a_property, m_property[i], true ) == 0)
                {
                    m_value[i] = a_value;
                    return true;
                }
            }
            return false;
        }

        public bool update(string a_property, int a_value)
        {
            for (int i = 0; i < m_nProperties; i++)
            {
                if (string.Compare(a_property, m_property[i],true ) == 0)
                {
                    m_value[i] = a_value.ToString();
                    return true;
                }
            }
            return false;
        }
        
        public bool update(string a_property, bool a_value)
        {
            for (int i = 0; i < m_nProperties; i++)
            {
                if (string.Compare(a_property, m_property[i],true ) == 0)
            {
                    m_value[i] = a_value.ToString();
                    return true;
                }
            }
            return false;
        }
    }
}
