// Stand-in for UnityEngine.Behaviour (Unity engine, not available here): a component that can be enabled and
// disabled, sending OnEnable/OnDisable while its GameObject is active.
namespace UnityEngine
{
    public class Behaviour : Component
    {
        bool m_enabled = true;
        bool enableSent;

        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (!awoken || destroyed || !gameObject.activeInHierarchy) return;
                if (value) Awaken(); else SendDisable();
            }
        }

        public bool isActiveAndEnabled { get { return m_enabled && gameObject.activeInHierarchy; } }

        internal override void Awaken()
        {
            base.Awaken();
            if (!m_enabled || enableSent || destroyed || !gameObject.activeInHierarchy) return;
            enableSent = true;
            FrameLoop.Call(this, "OnEnable");
        }

        internal override void Deactivate() { SendDisable(); }

        void SendDisable()
        {
            if (!enableSent) return;
            enableSent = false;
            FrameLoop.Call(this, "OnDisable");
        }
    }
}
