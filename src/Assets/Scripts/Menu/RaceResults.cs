/*
 * Static actions behind the race result buttons. ExitToMenu loads the menu scene and, once loaded,
 * restores the stashed menu stack, first inserting a GameMode menu for Career or swapping in a Jam
 * event intro when needed. RestartTrack either starts the level afresh so the bike can be
 * reconfigured, or restarts in place. ContinueToNextTrack starts the next unlocked track of the
 * division or returns to track selection. Outside the game scene, restart and continue only move
 * between menus.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Contains controls to exit the results screen, restart the track and continue to the
/// next track in the Play sequence.
/// </summary>
public static class RaceResults
{
    public static void ExitToMenu()
    {
        Debug.Log("Exit to menu");
        GameSystem.GameMode gameMode = MonoSingleton<GameSystem>.instance.gameMode;
        // Mode and replay flag are read before the scene load, and the delegate uses these
        // captured values after the menu scene has loaded.
        bool isWatchingReplay = MonoSingleton<GameSystem>.instance.isWatchingReplay;

        SceneLoader.OnDoneLoadingDelegate exitDelegate = delegate
            {
                MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;
                if (gameMode == GameSystem.GameMode.Challenge)
                {
                    // Challenge restores the stash and, when a replay was being watched, reopens
                    // the current challenge's results.
                    menuSystem.StashPop();
                    if (isWatchingReplay)
                    {
                        MonoSingleton<ChallengeController>.instance.ChallengeResults(MonoSingleton<ChallengeController>.instance.currentChallenge);
                    }
                }
                else if (gameMode == GameSystem.GameMode.Career)
                {
                    Divisions divisions = Divisions.instance;
                    List<StashedMenu> stashedMenus = MonoSingleton<MenuSystem>.instance.GetStashedMenus();

                    int tracksCompleted = 0, tracksAced = 0;
                    divisions.CountCompletedTracks(out tracksCompleted, out tracksAced);

                    // Once at least one track is completed, a GameMode menu is snapshotted into
                    // the stash unless one is already there. The live menu exists only to build
                    // the StashedMenu and is destroyed right after.
                    if (tracksCompleted > 0)
                    {
                        // Insert the game mode menu into the stashed menu.
                        if (!stashedMenus.Exists(stashedMenu => stashedMenu.menuName == "GameMode"))
                        {
                            GameMode newGameModeMenu = MonoSingleton<MenuSystem>.instance.CreateMenu<GameMode>();
                            StashedMenu stashedGameModeMenu = new StashedMenu(newGameModeMenu);
                            // Requires at least two stashed menus. Example: with three stashed
                            // menus, the GameMode entry lands at index 1, ahead of the last two.
                            int insertPosition = stashedMenus.Count - 2; // -2 so the player sees the divs and track sel.
                            stashedMenus.Insert(insertPosition, stashedGameModeMenu);
                            GameObject.Destroy(newGameModeMenu.gameObject);
                        }
                    }

                    menuSystem.StashPop();
                }
                else if (gameMode == GameSystem.GameMode.Jam)
                {
                    Drasania.Net.JamEventManager jamEventManager = MonoSingleton<TurboNet>.instance.jamEventManager;
                    string currentEventId = null;
                    Drasania.Net.JamEvent currentEvent = jamEventManager.cachedCurrentEvent.Get();
                    // The event id stays null unless a current event exists.
                    if (currentEvent != null && currentEvent.exists)
                    {
                        currentEventId = currentEvent.id;
                    }

                    // The intro is skipped when no event atlas is loaded, the event needs no
                    // intro, or its id matches the last one seen.
                    bool hasSeenEventIntro = PlayerPrefs.GetString("lastSeenJamEventIntro", string.Empty) == currentEventId;
                    bool needNotLoadIntro = jamEventManager.GetCurrentAtlas() == null;

                    if(needNotLoadIntro ||
                        !JamEventIntro.IsMenuNeeded(currentEvent) ||
                        hasSeenEventIntro)
                    {
                        menuSystem.StashPop();
                    }
                    else
                    {
                        // Otherwise the last stashed menu, the track menu, is replaced by a
                        // JamEventIntro snapshot. Its continue action rebuilds the saved track
                        // menu, pushes it and removes the intro from the stack. The live intro
                        // object only serves to create the snapshot and is destroyed.
                        List<StashedMenu> stashedMenus = menuSystem.GetStashedMenus();
                        int stashedMenuIndex = stashedMenus.Count - 1;
                        StashedMenu stashedTrackMenu = stashedMenus[stashedMenuIndex];
                        JamEventIntro jamEventIntro = menuSystem.CreateMenu<JamEventIntro>();
                        jamEventIntro.addBackButton = false;
                        jamEventIntro.onContinue = () =>
                            {
                                Menu trackMenu = stashedTrackMenu.ToMenu();
                                menuSystem.Push(delegate(Menu menu)
                                {
                                    menuSystem.Remove<JamEventIntro>();
                                }, trackMenu);
                            };

                        StashedMenu stashedJamMenu = new StashedMenu(jamEventIntro);
                        stashedMenus[stashedMenuIndex] = stashedJamMenu;
                        GameObject.Destroy(jamEventIntro.gameObject);
                        menuSystem.StashPop();
                    }
                }
                else
                {
                    menuSystem.StashPop();
                }
            };

        SceneLoader.Load(Scenes.menuScene, exitDelegate);
    }

    public static void RestartTrack()
    {
        if (Application.loadedLevelName != Scenes.gameScene)
        {
            // We are just here to look at menus and perhaps practice.
            MonoSingleton<MenuSystem>.instance.Pop();
            return;
        }

        GameSystem gameSystem = MonoSingleton<GameSystem>.instance;
        MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;

        bool playerNeedsToConfigureBike = false;
        if (gameSystem.gameMode == GameSystem.GameMode.Career ||
            gameSystem.gameMode == GameSystem.GameMode.ReplayAttack)
        {
            // Career and ReplayAttack need a fresh StartLevel when the player beat a non-ace race
            // or the bike class differs from the profile's skin bike id. That path mutes race
            // sounds and reuses the current mode, track, settings and opponents.
            if (gameSystem.didPlayerWin && !gameSystem.isRacingAce)
            {
                // Player won against ai. Let them configure a better bike.
                playerNeedsToConfigureBike = true;
            }
            else if (gameSystem.playerBike.bikeClass != PublicProfile.GetMe().playerSkin.bikeId)
            {
                // Player is on the wrong engine class.
                playerNeedsToConfigureBike = true;
            }
        }

        if (playerNeedsToConfigureBike)
        {
            MonoSingleton<GameSoundManager>.instance.muteRaceSounds = true;
            GameSystem.StartLevel(gameSystem.gameMode, gameSystem.currentTrackDescriptor,
                gameSystem.settings, gameSystem.opponents);
        }
        else
        {
            // Otherwise menus are collapsed and popped when any are open. In a ReplayAttack won
            // against oneself, the just-recorded run becomes the replay before RestartLevel.
            if (!menuSystem.IsEmpty())
            {
                menuSystem.Collapse();
                menuSystem.Pop();
            }

            if (gameSystem.isPlayingAgainstMyself && gameSystem.didPlayerWin &&
                gameSystem.gameMode == GameSystem.GameMode.ReplayAttack)
            {
                gameSystem.UseRecordedAsReplay();
            }

            gameSystem.RestartLevel();
        }
    }

    public static void ContinueToNextTrack()
    {
        Debug.Log("Continue to next track");

        // Outside the game scene it only mutes race sounds and opens the Options menu.
        if(Application.loadedLevelName != Scenes.gameScene)
        {
            // We are here to look at the menus.
            MonoSingleton<GameSoundManager>.instance.muteRaceSounds = true;
            MonoSingleton<MenuSystem>.instance.Push("Options");
            return;
        }

        GameSystem gameSystem = MonoSingleton<GameSystem>.instance;

        TrackDescriptor currentTrack = gameSystem.currentTrackDescriptor;
        // With no further unlocked track in the division it returns to the menu scene and pushes
        // MainMenu, DivisionSelect and TrackSelect. Otherwise the next track starts in Career mode
        // with default settings. Race sounds are muted in both paths.
        TrackDescriptor nextTrack = currentTrack.GetNextUnlockedTrackInDivision();
        if(nextTrack == null)
        {
            SceneLoader.Load(Scenes.menuScene, delegate
            {
                MonoSingleton<GameSoundManager>.instance.muteRaceSounds = true;
                MonoSingleton<MenuSystem>.instance.Push("MainMenu", "DivisionSelect", "TrackSelect");
            });
        }
        else
        {
            MonoSingleton<GameSoundManager>.instance.muteRaceSounds = true;
            GameSystem.StartLevel(GameSystem.GameMode.Career, nextTrack, new GameSystemSettings());
        }
    }
}
