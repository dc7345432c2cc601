/*
 * Gives a MonoBehaviour type a single shared instance that is reached through the static instance
 * property. The getter first looks for an existing object in the scene, and otherwise creates a
 * GameObject carrying the component; each time it fills m_instance it calls Init. Awake registers
 * the first object that wakes when no instance is held, and OnApplicationQuit drops the reference.
 */
using UnityEngine;

namespace FMOOD {
    namespace Internal {
        public abstract class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T> {
            /// <summary>
            /// The field is static per closed generic type, so each T has its own instance.
            /// </summary>
            protected static T m_instance = null;

            public static T instance {
                get {
                    if (MonoSingleton<T>.m_instance == null) {
                        // The lookup is only done while no instance is cached; later reads return
                        // the cached one.
                        MonoSingleton<T>.m_instance = FindObjectOfType(typeof(T)) as T;

                        if (MonoSingleton<T>.m_instance == null) {
                            Debug.Log("No instance of " + typeof(T).ToString() + ", a temporary one is created.");

                            // The type passed to the GameObject constructor adds the component, so
                            // GetComponent fetches that new instance.
                            MonoSingleton<T>.m_instance = new GameObject("Temp Instance of "
                            + typeof(T).ToString(), typeof(T)).GetComponent<T>();
                            if (MonoSingleton<T>.m_instance == null) {
                                Debug.LogError("Problem during the creation of " + typeof(T).ToString());
                            }
                        }
                        // Runs after a lookup or creation in the getter, so a subclass's Init sees
                        // m_instance already set.
                        MonoSingleton<T>.m_instance.Init();
                    }
                    return MonoSingleton<T>.m_instance;
                }

            }

            public static bool hasInstance { get { return m_instance != null; } }

            void Awake() {
                // Only the first object to wake claims the slot; if the getter already made or
                // found one, a later Awake does nothing.
                if (MonoSingleton<T>.m_instance == null) {
                    MonoSingleton<T>.m_instance = this as T;
                    // m_instance is now set, so the getter returns it without a second Init, and
                    // Init runs once here.
                    instance.Init();
                }
            }

            protected virtual void Init() {

            }

            void OnApplicationQuit() {
                // release reference on exit
                MonoSingleton<T>.m_instance = null;
            }
        }
    }
}
