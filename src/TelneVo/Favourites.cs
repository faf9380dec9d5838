using System;
using Crestron.SimplSharp.CrestronIO;
using System.Collections.Generic;

namespace TelneVo
{
    public class Favourites
    {
        string _file;
        Dictionary<int, string> _favourites;


        public Favourites ()
        {
            _file = "";
        }

        /// <summary>
        /// Initialise object.  
        /// Example: Favourites myFavourite = new Favourites(); myFavourite.Initialise("\\Nvram\\Favourites.ini");
        /// </summary>
        public void Initialise(string pathToFile)
        {
            _file = pathToFile;
            // Every other method uses this dictionary, so Initialise must run first.
            _favourites = new Dictionary<int, string>();
            if (File.Exists(_file))
            {
                using (var sr = new StreamReader(_file))
                {
                    string line = sr.ReadLine();
                    while (line != null)
                    {
                        // Each line is "key:value", split at the first colon, so the value may
                        // itself contain colons. Convert.ToInt32 throws on a line without a colon
                        // or a non-numeric key; a repeated key also throws because Add refuses
                        // duplicates.
                        _favourites.Add(Convert.ToInt32(line.Substring(0, line.IndexOf(":"))), line.Substring(line.IndexOf(":") + 1, line.Length - (line.IndexOf(":") + 1)));
                        line = sr.ReadLine();
                    }
                }
            }
        }


        /// <summary>
        /// Add Favourite.
        /// To overwrite an existing favourite key simply add a new item.
        /// </summary>
        public void AddToFavourites(int key, string favourite)
        {
            if (!_favourites.ContainsKey(key))
            {
                _favourites.Add(key, favourite);
            }

            else
            {
                _favourites[key] = favourite;
            }

            // The whole list is rewritten on every add, even when nothing changed.
            SaveToFile();
        }


        /// <summary>
        /// Recall Favourite
        /// </summary>
        public string RecallFavourite(int favouriteKey)
        {
            if (_favourites.ContainsKey(favouriteKey))
            {
                return _favourites[favouriteKey];
            }
            // Callers get null, not an empty string, for an unknown key.
            return null;
        }


        /// <summary>
        /// Delete a favourite using the favourite key
        /// </summary>
        void DeleteFromFavourites(int favouriteKey)
        {
            _favourites.Remove(favouriteKey);
            SaveToFile();
        }


        /// <summary>
        /// Returns all favourites.
        /// </summary>
        Dictionary<int, string> GetAllFavourites()
        {
            return _favourites;
        }


        /// <summary>
        /// Delete all favourites.
        /// </summary>
        public void ClearAllFavourites()
        {
            _favourites.Clear();
            SaveToFile();
        }


        /// <summary>
        /// Save Favourites to file.
        /// </summary>
        void SaveToFile()
        {
            if (!File.Exists(_file))
            {
                File.Create(_file).Close();
            }

            // StreamWriter overwrites the file, so it always matches the current list exactly.
            using (var sw = new StreamWriter(_file))
            {
                foreach (var i in _favourites)
                {
                    sw.WriteLine(i.Key + ":" + i.Value);
                }
            }
        }


        /// <summary>
        /// Deletes the Favourite file.
        /// Make certain to save the favourites first.
        /// </summary>
        public void DeleteFile()
        {
            File.Delete(_file);
        }
    }
}
