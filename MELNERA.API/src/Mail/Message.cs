using System;
using System.Collections.Generic;

namespace MELNERA.API.Mail
{
    /// <summary>
    /// Object presentation of an e-mail message.
    /// </summary>
    public class Message
    {
        /// <summary>
        /// Keys are case-sensitive, so "Name" and "name" are separate variables; a null name throws
        /// ArgumentNullException.
        /// </summary>
        private Dictionary<string, string> _variables;
        /// <summary>
        /// The set makes adding a tag again a no-op, so each tag is sent only once.
        /// </summary>
        private HashSet<string> _tags;

        /// <summary>
        /// Initializes a new instance of the Message class.
        /// </summary>
        public Message()
        {
            _variables = new Dictionary<string, string>();
            _tags = new HashSet<string>();
        }

        /// <summary>
        /// Gets or sets the mail project.
        /// </summary>
        public string Project { get; set; }

        /// <summary>
        /// Gets or sets the e-mail template to use.
        /// </summary>
        public string Template { get; set; }

        /// <summary>
        /// Sets the value of the specified variable.
        /// </summary>
        /// <param name="name">Variable name.</param>
        /// <param name="value">Variable value.</param>
        public void SetVariable(string name, string value)
        {
            // Adds the variable or overwrites it; a value of null is stored as is, not removed.
            if (_variables.ContainsKey(name))
            {
                _variables[name] = value;
            }
            else
            {
                _variables.Add(name, value);
            }
        }

        /// <summary>
        /// Gets the value of the specified variable.
        /// </summary>
        /// <param name="name">Variable name.</param>
        /// <returns>Variable value.</returns>
        public string GetVariable(string name)
        {
            if (_variables.ContainsKey(name))
            {
                return _variables[name];
            }
            // Returns null both for a missing variable and for one that was set to null.
            return null;
        }

        /// <summary>
        /// Clear the value of the specified variable.
        /// </summary>
        /// <param name="name">Variable name.</param>
        public void ClearVariable(string name)
        {
            if (_variables.ContainsKey(name))
            {
                _variables.Remove(name);
            }
        }

        /// <summary>
        /// Gets the number of variables.
        /// </summary>
        public int VariablesCount
        {
            get
            {
                return _variables.Count;
            }
        }

        /// <summary>
        /// Gets all variables.
        /// </summary>
        /// <returns>All variables.</returns>
        public IEnumerable<KeyValuePair<string, string>> GetVariables()
        {
            // Returns the live dictionary, not a copy; changing the message while it is enumerated
            // throws InvalidOperationException.
            return _variables;
        }

        /// <summary>
        /// Sets a tag.
        /// </summary>
        /// <param name="tag">Tag name.</param>
        public void SetTag(string tag)
        {
            // A null tag is accepted by the set and is then written as an empty tags[] field.
            _tags.Add(tag);
        }

        /// <summary>
        /// Clear a tag.
        /// </summary>
        /// <param name="tag">Tag name.</param>
        public void ClearTag(string tag)
        {
            _tags.Remove(tag);
        }

        /// <summary>
        /// Gets whether a tag exists.
        /// </summary>
        /// <param name="tag">Tag Name.</param>
        /// <returns>True if the tag exists, False otherwise.</returns>
        public bool HasTag(string tag)
        {
            return _tags.Contains(tag);
        }

        /// <summary>
        /// Gets the number of tags.
        /// </summary>
        public int TagCount
        {
            get
            {
                return _tags.Count;
            }
        }

        /// <summary>
        /// Gets all tags.
        /// </summary>
        /// <returns>All tags.</returns>
        public IEnumerable<string> GetTags()
        {
            // Returns the live set; its enumeration order is not guaranteed to match insertion
            // order.
            return _tags;
        }
    }

}
