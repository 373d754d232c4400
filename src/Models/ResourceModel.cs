using iDeal.Api.Common.Exceptions;
using System;
using System.Reflection;
using System.Resources;
using System.Text;

namespace iDeal.Api.Models
{
    public class ResourceModel
    {
        private readonly ResourceManager _resourceManager;

        /// <summary>
        /// Builds a message lookup for one language. An unknown or null language falls back to
        /// English.
        /// </summary>
        public ResourceModel(string language)
        {
            var resourceAssembly = Assembly.GetExecutingAssembly();
            Type? type = GetResourceTypeForCulture(language, resourceAssembly);

            // Initializing the resource manager with the selected resource type
            _resourceManager = new ResourceManager(type);
        }

        // Method to determine which type of resource to use based on the language code
        private Type GetResourceTypeForCulture(string language, Assembly resourceAssembly)
        {
            string baseResourceNamespace = "RalvaZa.Resources";
            // Only "en", "en-US", "fr" and "fr-FR" are recognised, so a code such as "fr-CA" gets
            // English.
            string resourceSuffix = language switch
            {
                "en-US" => "en",
                "en" => "en",
                "fr" => "fr",
                "fr-FR" => "fr",
                _ => "en"
            };

            string resourceTypeName = $"{baseResourceNamespace}.{resourceSuffix}.Resource";
            Type? resourceType = resourceAssembly.GetType(resourceTypeName);

            // Throwing here makes a missing resource type fail at construction, before any message
            // is read.
            if (resourceType == null)
            {
                throw new ItemNotFoundException($"Resource type '{resourceTypeName}' not found.");
            }

            return resourceType;
        }

        // Method to get a resource message by key
        public string? GetResourceMessage(string key)
        {
            // ResourceManager returns null for an absent key, and callers pass that null into
            // their results.
            return _resourceManager.GetString(key);
        }

    }
}
