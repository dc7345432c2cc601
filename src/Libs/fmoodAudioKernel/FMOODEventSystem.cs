/*
 * Shares one loader of event projects across the scene through MonoSingleton. Init creates the
 * underlying event system once, and LoadProject resolves a name against the app content path,
 * loads it on the first request and returns the cached project afterwards.
 */
using System.Collections.Generic;
using System.IO;
using System;
using FMOOD;
using FMOOD.Internal;

public class FMOOD_EventSystem : MonoSingleton<FMOOD_EventSystem> {

    FMOOD.EventSystem m_eventSystem;
    [NonSerialized]
    Dictionary<string, EventProject> loadedProjects = new Dictionary<string, EventProject>();
#pragma warning disable 414

    /// <summary>
    /// Called by MonoSingleton when the instance is assigned; the null check keeps an existing
    /// event system.
    /// </summary>
    protected override void Init() {
        if (m_eventSystem == null) {
            FMOOD.EventSystem.Create(out m_eventSystem);
        }
    }

    public EventProject LoadProject(string filename) {
        //path to file
        filename = Path.Combine(Paths.AppContentDataPath, filename);

        EventProject project = null;
        if (loadedProjects.ContainsKey(filename)) {
            project = loadedProjects[filename];
        }
        else if (m_eventSystem.Load(filename, out project) == FMOOD.Result.OK) {
            // Only a load that reports OK is cached.
            loadedProjects[filename] = project;
        }
        return project;
    }
}
