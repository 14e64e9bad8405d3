using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace DM.Library.Auth
{
    public class User
    {
        public string Name { get; set; }
        /// <summary>Comma-separated permissions.</summary>
        public string Permissions { get; set; }
    }

    /// <summary>Users and their permissions, read from Users.json beside the exe.</summary>
    public class SimpleFile
    {
        public static string FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Users.json");

        /// <summary>The user of that name, or null when there is none.</summary>
        public User GetUser(string userName)
        {
            if (string.IsNullOrEmpty(userName) || !File.Exists(FileName))
                return null;
            var users = JsonConvert.DeserializeObject<List<User>>(File.ReadAllText(FileName)) ?? new List<User>();
            return users.FirstOrDefault(a => string.Equals(a.Name, userName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
