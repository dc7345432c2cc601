using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasania
{
    // Waits for the first of its targets (gamepad buttons) to be pressed and binds it to its name.
    public class SenseInput : MonoBehaviour
    {
        public List<string> targets;
        public Action<string> callback;

        void Update()
        {
            for (int i = 0; i < targets.Count; i++)
            {
                if (UnityEngine.Input.GetButtonDown(targets[i]))
                {
                    string target = targets[i];
                    Input.AssignButton(name, target);
                    Destroy(gameObject);
                    if (callback != null)
                        callback(target);
                    return;
                }
            }
        }
    }
}
