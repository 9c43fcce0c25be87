/*
 * Keeps one GameManager per game name in a static concurrent dictionary and exposes async entry
 * points that each take a dynamic payload, usually carrying gameName, and forward the call to that
 * game's manager. Init must run first for a game: until it has, the lookups in every game-specific
 * method fail and they answer "0", or "" for GetVersion. Results cross the boundary as strings,
 * "1" for success and "0" for failure, unless the manager's own return value is passed straight
 * through. Most calls run their work on the thread pool through Task.Run, whose minimum size the
 * static constructor raises once.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;
using System.Linq;
using System.Collections.Concurrent;
using Microsoft.Win32;

namespace Chaos.GameLauncherService
{
    /// <summary>
    /// Carries no instance state, so every instance works on the same static dictionary, and a
    /// manager registered through one instance is visible to all the others.
    /// </summary>
    public class UpdateManager
    {
        /// <summary>
        /// Keyed by the gameName string from the payload, so the key is case-sensitive; only Init
        /// adds or replaces entries, and no method here removes one without adding a replacement.
        /// </summary>
        private static ConcurrentDictionary<string, GameManager> gameManagerDic = new ConcurrentDictionary<string, GameManager>();

        /// <summary>
        /// Runs once, before the type is first used; Math.Max only ever raises the minimums, so 8
        /// worker threads becomes 64 while a current 100 stays 100. Any failure is swallowed so
        /// that type initialization never throws.
        /// </summary>
        static UpdateManager()
        {
            try
            {
                int minWorker, minIOC;
                ThreadPool.GetMinThreads(out minWorker, out minIOC);
                int minWorkerToSet = Math.Max(minWorker, 64); 
                int minIOCToSet = Math.Max(minIOC, 64);
                ThreadPool.SetMinThreads(minWorkerToSet, minIOCToSet); 
            }
            catch
            {

            }
        }
        /// <summary>
        /// Answers "1" whenever the new GameManager is built and added; an exception from the
        /// GameManager constructor faults the returned task instead.
        /// </summary>
        public async Task<dynamic> Init(dynamic data)
        {

                return await Task<string>.Run(() =>
                {
                    string gameName = data.gameName;

                    lock (gameManagerDic) // one Init at a time, so the manager it adds is the one kept
                    {
                        if (gameManagerDic.ContainsKey(gameName))
                        {
                            GameManager oldGameManager;
                            // The old entry has to come out first, because TryAdd below returns
                            // false and keeps the old manager if the key is still present.
                            gameManagerDic.TryRemove(gameName, out oldGameManager);
                            // Errors from closing the old launcher are ignored so that the
                            // replacement is still registered.
                            try { oldGameManager.CloseLauncher(); } catch { }
                        }

                        gameManagerDic.TryAdd(gameName, new GameManager(data));
                    }


                    return "1";

                });
           
        }

        /// <summary>
        /// Returns whatever the manager's CheckUpdate returns; data.force is bound dynamically, so
        /// its type is checked only at call time.
        /// </summary>
        public async Task<dynamic> CheckUpdate(dynamic data)
        {

                return await Task<dynamic>.Run(() =>
                {
                    GameManager gameManager;
                    if (gameManagerDic.TryGetValue((string)data.gameName, out gameManager))
                    {
                        return gameManager.CheckUpdate(data.force);
                    }

                    return "0";

                });

           
        }
        /// <summary>
        /// "1" only means gameManager.Update returned without throwing; an exception faults the
        /// task rather than producing "0".
        /// </summary>
        public async Task<dynamic> Update(dynamic data)
        {

                return await Task<string>.Run(() =>
                {
                    GameManager gameManager;
                    if (gameManagerDic.TryGetValue((string)data.gameName, out gameManager))
                    {
                        gameManager.Update(data.force);

                        return "1";
                    }

                    return "0";

                });
          
        }
        public async Task<dynamic> UpdateHotpatch(dynamic data)
        {

                return await Task<string>.Run(() =>
                {
                    GameManager gameManager;
                    if (gameManagerDic.TryGetValue((string)data.gameName, out gameManager))
                    {
                        gameManager.UpdateHotpatch();
                        return "1";
                    }

                    return "0";

                });

      
        }
        /// <summary>
        /// Runs on the caller's thread with no Task.Run and hands back an already completed task,
        /// so the pause flag is applied before the method returns.
        /// </summary>
        public Task<dynamic> PauseUpdate(dynamic data)
        {

                GameManager gameManager;
                if (gameManagerDic.TryGetValue((string)data.gameName, out gameManager))
                {
                    gameManager.PauseUpdate(data.isPause);

                    return Task.FromResult<dynamic>("1");
                }

                return Task.FromResult<dynamic>("0");


     
        }
        /// <summary>
        /// Synchronous like PauseUpdate, so the cancel request reaches the manager before the
        /// completed task is returned.
        /// </summary>
        public Task<dynamic> CancelUpdate(dynamic data)
        {

                GameManager gameManager;
                if (gameManagerDic.TryGetValue((string)data.gameName, out gameManager))
                {
                    gameManager.CancelUpdate();

                    return Task.FromResult<dynamic>("1");

                }

                return Task.FromResult<dynamic>("0");

      
        }
        public async Task<dynamic> SetDownloadSpeedLimit(dynamic data)
        {

                return await Task<string>.Run(() =>
                {
                    GameManager gameManager;
                    if (gameManagerDic.TryGetValue((string)data.gameName, out gameManager))
                    {
                        // speedLimit is forwarded untouched; its units and any range check are up
                        // to the manager.
                        gameManager.SetDownloadSpeedLimit(data.speedLimit);
                        return "1";
                    }

                    return "0";

                });

        }

        public async Task<dynamic> Is64BitOperatingSystem(dynamic data)
        {
            return await Task<string>.Run(() =>
            {
                return Environment.Is64BitOperatingSystem ? "1" : "0";
            });
        }

        public async Task<dynamic> IsMemoryCapacityEnough(dynamic data)
        {
            return await Task<string>.Run(() =>
            {
                var memoryCapacity = UtilityService.getMemoryCapacity();
                // The 4L literal makes the product a long: 4 * 1024 * 1024 * 1024 is
                // 4,294,967,296, which would overflow int. The comparison is strict, so a capacity
                // of exactly that value answers "0".
                return (memoryCapacity > 4L * 1024 * 1024 * 1024) ? "1" : "0";

            });
        }
        public async Task<dynamic> IsVideoDriverStateObsolete(dynamic data)
        {
            return await Task<string>.Run(() =>
            {
                var state = UtilityService.getVideoDriverState();

                // Any state other than OK counts as obsolete and gives "1".
                return state != VideoDriverState.OK ? "1" : "0";
            });
        }

        public async Task<dynamic> IsGameExists(dynamic data)
        {

                return await Task<dynamic>.Run(() =>
                {
                    GameManager gameManager;
                    if (gameManagerDic.TryGetValue((string)data.gameName, out gameManager))
                    {
                        return gameManager.IsGameExists();
                    }

                    return "0";

                });
           
        }


        public async Task<dynamic> StartGameGuard(dynamic data)
        {

            return await Task<dynamic>.Run(() =>
            {
                GameManager gameManager;
                if (gameManagerDic.TryGetValue((string)data.gameName, out gameManager))
                {
                    return gameManager.StartGameGuard();
                }


                return "0";

            });

        }
        public async Task<dynamic> StartGame(dynamic data)
        {

                return await Task<dynamic>.Run(() =>
                {
                    GameManager gameManager;
                    if (gameManagerDic.TryGetValue((string)data.gameName, out gameManager))
                    {
                        // Assigning to a string variable converts the dynamic token at runtime,
                        // while language is passed on still dynamic.
                        string token = data.token;

                        return gameManager.StartGame(data.language, token);
                    }


                    return "0";

                });
           
        }

        public async Task<dynamic> AfterStartGame(dynamic data)
        {
            return await Task<dynamic>.Run(() =>
            {
                GameManager gameManager;
                if (gameManagerDic.TryGetValue((string)data.gameName, out gameManager))
                {
                    return gameManager.AfterStartGame();
                }


                return "0";

            });
        }

        public async Task<dynamic> GetVersion(dynamic data)
        {

                return await Task<dynamic>.Run(() =>
                {
                    GameManager gameManager;
                    if (gameManagerDic.TryGetValue((string)data.gameName, out gameManager))
                    {
                        return gameManager.GetVersion();

                    }

                    // Unlike the other lookups, an unknown game yields an empty string rather than
                    // "0", so callers have to test for "".
                    return "";

                });
            
        }


        /// <summary>
        /// Does not use gameName or any manager: it creates a shell shortcut through the late-bound
        /// WScript.Shell COM object.
        /// </summary>
        public async Task<dynamic> CreateShortcut(dynamic data)
        {

                return await Task<string>.Run(() =>
                {

                    try
                    {
                        dynamic WshShell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                        dynamic scShell = WshShell.CreateShortcut(data.shortcutPath);
                        scShell.TargetPath = data.targetPath;
                        scShell.Save();

                        return "1";
                    }
                    catch
                    {
                    }



                    // Reached when any step throws, for example a missing ProgID, an invalid path
                    // or a failed Save.
                    return "0";


                });
            
        }

        /// <summary>
        /// The manager stays in the dictionary after its launcher is closed, so later calls for the
        /// same game still find it. Exceptions from the lookup or the close are caught, and in that
        /// case the call answers "0".
        /// </summary>
        public async Task<dynamic> CloseLauncher(dynamic data)
        {

                return await Task<dynamic>.Run(() =>
                {

                    try
                    {
                        GameManager gameManager;
                        if (gameManagerDic.TryGetValue((string)data.gameName, out gameManager))
                        {
                            return gameManager.CloseLauncher();
                        }


                    }
                    catch
                    {
                    }



                    return "0";


                });

          
        }
    }
}
