/*
 * Loads each listed assembly file into the current process and creates an instance of every
 * concrete type in it that implements IGatewayPlugin, using its parameterless constructor. When
 * loading a file, listing its types or constructing one of them fails, the error goes to the
 * console and the rest of that file is skipped. Plugins already created from that file are kept.
 * The result may be empty.
 */
using CALVATOR.CommonContracts;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace CALVATOR.Plugin
{
    public static class PluginLoader
    {
        public static List<IGatewayPlugin> LoadPlugin(List<string> required)
        {
            var foundPlugins = new List<IGatewayPlugin>();

            // A null list makes the foreach throw here; the outer handler catches it and returns
            // the empty list.
            try
            {
                foreach (string file in required)
                {
                    try
                    {
                        var asm = Assembly.LoadFrom(file); // Loads the .dll into the current process
                        // GetTypes throws ReflectionTypeLoadException if any type in the file
                        // cannot be loaded, which drops every type of that file.
                        foreach (var type in asm.GetTypes())
                        {
                            if (typeof(IGatewayPlugin).IsAssignableFrom(type) &&
                                !type.IsInterface
                                && !type.IsAbstract)
                            {
                                // CreateInstance needs a parameterless constructor; a plugin type
                                // without one throws into the per-file handler.
                                if (Activator.CreateInstance(type) is IGatewayPlugin plugin)
                                {
                                    foundPlugins.Add(plugin);
                                    Console.WriteLine($"Loaded: plugin");
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error loading {file}: {ex.Message}");
                    }
                }
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }

            return foundPlugins;
        }
    }
}
