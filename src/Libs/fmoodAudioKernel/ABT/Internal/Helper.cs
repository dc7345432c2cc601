/*
 * Creates Unity components for the audio kernel, attaching each one to a given GameObject or to a
 * new one named after the requested name or the component type.
 */
using UnityEngine;

namespace FMOOD {
    namespace Internal {
        internal class Helper : MonoSingleton<Helper> {
            public static T Create<T>() where T : Component {
                return Create<T>(null, typeof(T).Name);
            }

            public static T Create<T>(string name) where T : Component {
                return Create<T>(null, name);
            }

            /// <summary>
            /// A null gameObject makes a new GameObject named name, or the type name when name is
            /// null; otherwise the component is added to the given object.
            /// </summary>
            public static T Create<T>(GameObject gameObject, string name = null) where T : Component {
                if (gameObject == null)
                    gameObject = new GameObject(name ?? typeof(T).Name);
                return gameObject.AddComponent<T>();
            }

            public static void Destroy(Component component) {
            }
        }
    }
}
