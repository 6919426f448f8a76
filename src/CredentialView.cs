using SerenityCredentialProvider.NET.Interop;
using System;
using System.Collections.Generic;

namespace SerenityCredentialProvider.NET
{
    /// <summary>
    /// The tile's fields as the provider builds them: each descriptor with its state, interactive
    /// state and value, indexed by field id. Also holds what LogonUI handed the provider.
    /// </summary>
    public class CredentialView
    {
        private class Field
        {
            public _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR Descriptor;
            public _CREDENTIAL_PROVIDER_FIELD_STATE State;
            public _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE InteractiveState;
            public string Value;
        }

        private readonly List<Field> fields = new List<Field>();

        public _CREDENTIAL_PROVIDER_USAGE_SCENARIO usageScenario = _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_INVALID;
        public CredentialFlag usageFlags = 0;

        /// <summary>
        /// Credentials unpacked from a serialization that SetSerialization received.
        /// </summary>
        public string m_setSerializationUserName = "";
        public string m_setSerializationDomainName = "";
        public string m_setSerializationPassword = "";

        /// <summary>
        /// 1 when the serialization held a password, so the tile signs in without typing.
        /// </summary>
        public int autoLogonWithDefault = 0;

        /// <summary>
        /// The qualified name of the user LogonUI last selected, if it enumerated that user.
        /// </summary>
        public string EnumeratedUserName = "";

        public int DescriptorCount => fields.Count;

        /// <summary>
        /// Appends a field; its id is its position.
        /// </summary>
        public void AddField(_CREDENTIAL_PROVIDER_FIELD_TYPE fieldType, string label, _CREDENTIAL_PROVIDER_FIELD_STATE state, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE interactiveState = _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE, string value = "")
        {
            fields.Add(new Field()
            {
                Descriptor = new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR() { dwFieldID = (uint)fields.Count, cpft = fieldType, pszLabel = label, guidFieldType = Guid.Empty },
                State = state,
                InteractiveState = interactiveState,
                Value = value
            });
        }

        public _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR GetFieldDescriptor(int dwFieldID)
        {
            return fields[dwFieldID].Descriptor;
        }

        public void GetFieldState(int dwFieldID, out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs, out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis)
        {
            pcpfs = fields[dwFieldID].State;
            pcpfis = fields[dwFieldID].InteractiveState;
        }

        public string GetValue(int dwFieldID)
        {
            return fields[dwFieldID].Value;
        }

        public void SetValue(int dwFieldID, string value)
        {
            fields[dwFieldID].Value = value;
        }

        public void SetFieldState(int dwFieldID, _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs)
        {
            fields[dwFieldID].State = pcpfs;
        }

        public void SetFieldInteractiveState(int dwFieldID, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis)
        {
            fields[dwFieldID].InteractiveState = pcpfis;
        }
    }
}
