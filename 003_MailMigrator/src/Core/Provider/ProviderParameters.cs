/*
 * Looks up provider settings by exact, case-sensitive name in a fixed array and uses the first
 * match. HasParameter is the only lookup that accepts an unknown name; the setter and the getters
 * throw a plain Exception for one, so callers check first.
 */
using System;

namespace MailMigrator.Core.Provider
{
    public class ProviderParameters
    {
        public ProviderParameters()
        {
            // An empty array makes HasParameter false for every name.
            m_parameters = new ProviderParameter[0];
        }

        public ProviderParameters(ProviderParameter[] parameters)
        {
            // The array is kept by reference, so this set and the caller share the same array and
            // the same parameter objects.
            m_parameters = parameters;
        }

        public ProviderParameter[] GetParametersArray()
        {
            return m_parameters;
        }

        public void SetParameterValue(string name, string value)
        {
            var param = FindParameter(name);
            param.Value = value;
        }

        public bool HasParameter(string name)
        {
            var param = Array.Find(m_parameters, (p) => p.Name == name);
            return null != param;
        }

        public string GetParameterValue(string name)
        {
            var param = FindParameter(name);
            return param.Value;
        }

        public bool GetParameterHideLog(string name)
        {
            var param = FindParameter(name);
            return param.HideLog;
        }

        private ProviderParameter FindParameter(string name)
        {
            var param = Array.Find(m_parameters, (p) => p.Name == name);
            if(null == param) {
                throw new Exception(String.Format("Parameter {0} was not found", name));
            }
            return param;
        }

        private ProviderParameter[] m_parameters;
    }
}
