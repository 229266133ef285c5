using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace MiniLaunch.Classes.Common
{
    public static class Utility
    {
        public enum GameDataRootType
        {
            CurrentDirectory,
            MyDocuments,
        }

        /// <summary>
        ///  Switching source
        /// </summary>
        static bool _isSwitchDownloadUrl = false;

        /// <summary>
        /// Access to switching resources
        /// </summary>
        /// <returns></returns>
        public static bool IsSwitchDownloadUrl()
        {
            return _isSwitchDownloadUrl;
        }

        /// <summary>
        /// Switch sources
        /// </summary>
        public static void SwitchDownloadUrl()
        {
            _isSwitchDownloadUrl = !_isSwitchDownloadUrl;
        }

        /// <summary>
        /// Get the URL to download the details of the request
        /// </summary>
        /// <returns>By switching the initial value, access to the actual URL</returns>
        public static string GetDownloadRootUrl()
        {
            if (_isSwitchDownloadUrl)
            {
                return "http://cdn-backup.example/lq/Windows/Client/";
            }
            else
            {
                return "http://cdn-main.example/lq/Windows/Client/";
            }
        }

        /// <summary>
        /// Get access to the client version of the url
        /// </summary>
        /// <returns></returns>
        public static string GetClientVersionUrl()
        {
            return GetDownloadRootUrl() + "version.txt";
        }

        /// <summary>
        /// Set up game resources
        /// </summary>
        /// <param name="gameDataRootType">Resource type</param>
        public static void SetGameDataRootType(GameDataRootType gameDataRootType)
        {
            _gameDataRootType = gameDataRootType;
        }

        private static GameDataRootType _gameDataRootType = GameDataRootType.MyDocuments;

        /// <summary>
        /// Access to the game's data store path (ContentPath)
        /// </summary>
        /// <returns>Game resources (ContenPath) and the path</returns>
        public static string GetGameDataRootPath()
        {
            string gameDataRootPath = null;
            if (_gameDataRootType == GameDataRootType.CurrentDirectory)
            {
                gameDataRootPath = Directory.GetCurrentDirectory();
            }
            else
            {
                gameDataRootPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }

            gameDataRootPath += "\\CYTELOR";

            return gameDataRootPath;
        }

        /// <summary>
        /// Access client version of fileame
        /// </summary>
        /// <returns></returns>
        public static string GetVersionFileSavePath()
        {
            return GetGameDataRootPath() + "\\version.txt";
        }

        /// <summary>
        /// Temporary file
        /// </summary>
        /// <returns></returns>
        public static string GetTempFileSavePath()
        {
            return GetGameDataRootPath() + "\\data.temp";
        }

        /// <summary>
        /// Access to the game's running directory
        /// </summary>
        /// <returns></returns>
        public static string GetGameBinDir()
        {
            return GetGameDataRootPath() + "\\GameBin";
        }

        /// <summary>
        /// Get the game file path
        /// </summary>
        /// <returns></returns>
        public static string GetGameExePath()
        {
            return GetGameDataRootPath() + "\\GameBin\\BasketballGame\\basketball.exe";
        }

        /// <summary>
        /// Delete Folder
        /// </summary>
        /// <param name="dirPath"></param>
        public static void DeleteDirectory(string dirPath)
        {
            try
            {
                if (Directory.Exists(dirPath))
                {
                    DirectoryInfo directoryInfo = new DirectoryInfo(dirPath);
                    directoryInfo.Attributes = FileAttributes.Normal & FileAttributes.Directory;

                    string[] filesPaths = Directory.GetFiles(dirPath, "*", SearchOption.AllDirectories);
                    foreach (string filePath in filesPaths)
                    {
                        File.SetAttributes(filePath, FileAttributes.Normal);
                    }
                    Directory.Delete(dirPath, true);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("DeleteDirectory fail: " + ex.Message);
            }
        }

        /// <summary>
        /// Parameters converted to Dictionary
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public static Dictionary<string, string> ParameterToDictionary(string parameter)
        {
            var parameteres = new Dictionary<string, string>();
            try
            {
                parameter = parameter.Replace(" ", "");
                string[] parameterArr = parameter.Split(new char[] { '&' });
                foreach (var s in parameterArr)
                {
                    var arrParam = s.Split(new char[] { '=' }, 2);
                    if (arrParam.Count() > 1)
                    {
                        parameteres[arrParam[0]] = arrParam[1];
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("ParameterToDictionary Resolve error: " + ex.Message);
            }
            return parameteres;
        }
    }
}
