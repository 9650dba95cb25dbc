/*
 * Holds an override source IP and raises OnOverrideSrcUpdated only when an assignment actually
 * changes the value.
 */
using System;

namespace Shared.Client.Logic.Provider
{
    public class OverrideSrcIpProvider
    {
        private string _overrideSrcIp;

        public event Action OnOverrideSrcUpdated;

        public string OverrideSrcIp
        {
            get => _overrideSrcIp;
            set
            {
                var prev = _overrideSrcIp;
                _overrideSrcIp = value;

                // String inequality compares contents, so assigning an equal string raises no
                // event.
                if (_overrideSrcIp != prev)
                {
                    OnOverrideSrcUpdated?.Invoke();
                }
            }
        }
    }
}
