/*
 * Builds WPF DataTemplates at runtime that link a view-model type to a view type, so no template
 * has to be written in XAML. XamlTemplateBuilder writes the template as XAML text.
 * DataTemplateFactory parses that text with namespace mappings for both types' CLR namespaces and
 * caches the result per type pair. RegisterView stores the template in the application resources
 * under its DataTemplateKey, so WPF draws the view whenever the view model shows up as content.
 * RegisterView needs Application.Current to exist.
 */
namespace CALVATOR.Helpers;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Markup;

public class TemplateHelper
{
    /// <summary>
    /// Pairs a XAML prefix with a type and builds the namespace strings used both in the XAML text
    /// and in the parser context.
    /// </summary>
    public record XamlBindingInfo(string Prefix, Type Type)
    {
        public string Namespace => Type.Namespace ?? string.Empty;
        public string AssemblyName => Type.Assembly?.GetName().Name ?? string.Empty;
        /// <summary>
        /// A type in namespace App.ViewModels from assembly App gives
        /// "clr-namespace:App.ViewModels;assembly=App".
        /// </summary>
        public string ClrNamespace => $"clr-namespace:{Namespace};assembly={AssemblyName}";
    }

    public static class DataTemplateFactory
    {
        /// <summary>
        /// Parsed templates are kept here for the life of the process, one for each pair of
        /// view-model and view types. The cache has no lock.
        /// </summary>
        private static readonly Dictionary<(Type, Type), DataTemplate> _cache = new();
        private const string VmPrefix = "vm";
        private const string ViewPrefix = "v";

        public static DataTemplate Create<TViewModel, TView>()
        {
            return Create(typeof(TViewModel), typeof(TView));
        }

        public static DataTemplate Create(Type viewModelType, Type viewType)
        {
            var key = (viewModelType, viewType);
            // A repeat call returns the same DataTemplate instance, so the XAML is parsed only
            // once for each pair.
            if (_cache.TryGetValue(key, out var cached))
                return cached;

            var vm = new XamlBindingInfo(VmPrefix, viewModelType);
            var v = new XamlBindingInfo(ViewPrefix, viewType);

            string xaml = XamlTemplateBuilder.CreateDataTemplate(vm, v);

            // The ParserContext maps both prefixes to their CLR namespaces and assemblies, so the
            // parser can resolve the vm: and v: types used in the text.
            var context = new ParserContext
            {
                XamlTypeMapper = new XamlTypeMapper(new string[] { })
            };
            context.XamlTypeMapper.AddMappingProcessingInstruction(vm.Prefix, vm.Namespace, vm.Type.Assembly.FullName);
            context.XamlTypeMapper.AddMappingProcessingInstruction(v.Prefix, v.Namespace, v.Type.Assembly.FullName);

            // The default and x namespaces are registered here as well as declared in the XAML
            // text, so the parser knows them either way.
            context.XmlnsDictionary.Add("", "http://schemas.microsoft.com/winfx/2006/xaml/presentation");
            context.XmlnsDictionary.Add("x", "http://schemas.microsoft.com/winfx/2006/xaml");
            context.XmlnsDictionary.Add(vm.Prefix, vm.ClrNamespace);
            context.XmlnsDictionary.Add(v.Prefix, v.ClrNamespace);

            // The XAML's root element is a DataTemplate, so this cast matches what
            // XamlTemplateBuilder produces.
            var resource = (DataTemplate)XamlReader.Parse(xaml, context);
            _cache[key] = resource;
            return resource;
        }
    }

    public static class XamlTemplateBuilder
    {
        public static string CreateDataTemplate(XamlBindingInfo vm, XamlBindingInfo v)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"");
            sb.AppendLine("              xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"");
            sb.AppendLine($"              xmlns:{vm.Prefix}=\"{vm.ClrNamespace}\"");
            sb.AppendLine($"              xmlns:{v.Prefix}=\"{v.ClrNamespace}\"");
            // Doubled braces print one literal brace. For a view model named MainViewModel this
            // line produces DataType="{x:Type vm:MainViewModel}".
            sb.AppendLine($"              DataType=\"{{x:Type {vm.Prefix}:{vm.Type.Name}}}\">");
            // The template's whole body is a single view element with no attributes, so the view
            // takes the view model as its DataContext from the template.
            sb.AppendLine($"    <{v.Prefix}:{v.Type.Name} />");
            sb.AppendLine("</DataTemplate>");

            return sb.ToString();
        }
    }

    public static void RegisterView<VM, V>()
    {
        var template = DataTemplateFactory.Create<VM, V>();

        // DataTemplateKey comes from the template's DataType, so there is one key per view-model
        // type. Registering a second view for the same view model replaces the first.
        var key = template.DataTemplateKey;
        var resources = Application.Current.Resources;

        // The Contains check decides between Add and replacing the entry, because Add throws when
        // the key already exists.
        if (!resources.Contains(key))
        {
            resources.Add(key, template);
        }
        else
        {
            resources[key] = template;
        }
    }
}
