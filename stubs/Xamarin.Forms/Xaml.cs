// Stand-in for Xamarin.Forms' XAML loader: reads the page's embedded .xaml, creates each element,
// sets its attributes, wires its events to the page's handlers and fills the x:Name'd fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Xamarin.Forms.Xaml
{
    public static class Extensions
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Fixed sizes here, unlike Xamarin.Forms, where a named size comes from the platform and
        /// the element.
        /// </summary>
        static readonly Dictionary<string, double> NamedSizes = new Dictionary<string, double>
        {
            { "Medium", 17 }, { "Large", 22 }, { "Title", 24 }
        };

        public static TXaml LoadFromXaml<TXaml>(this TXaml view, Type callingType)
        {
            var assembly = callingType.Assembly;
            var resource = assembly.GetManifestResourceNames().Single(n => n.EndsWith("." + callingType.Name + ".xaml"));
            using (var stream = assembly.GetManifestResourceStream(resource))
            {
                Fill(view, XElement.Load(stream), view);
            }
            return view;
        }

        static void Fill(object target, XElement element, object page)
        {
            var type = target.GetType();
            foreach (var attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                var name = attribute.Name.LocalName;
                // An attribute matching no event or property, such as an attached Grid.Row, is
                // dropped here; the Xamarin.Forms loader sets attached values and reports unknown
                // names as errors.
                if (name == "Name")
                {
                    page.GetType().GetField(attribute.Value, Fields).SetValue(page, target);
                }
                else if (type.GetEvent(name) is EventInfo handler)
                {
                    handler.AddEventHandler(target, Delegate.CreateDelegate(handler.EventHandlerType, page, attribute.Value));
                }
                else if (type.GetProperty(name) is PropertyInfo property)
                {
                    property.SetValue(target, Convert(attribute.Value, property.PropertyType));
                }
            }

            foreach (var child in element.Elements())
            {
                var view = Activator.CreateInstance(typeof(View).Assembly.GetType("Xamarin.Forms." + child.Name.LocalName));
                Fill(view, child, page);
                if (type.GetProperty("Children")?.GetValue(target) is IList children)
                {
                    children.Add(view);
                }
                else
                {
                    type.GetProperty("Content").SetValue(target, view);
                }
            }
        }

        static object Convert(string value, Type type)
        {
            if (type == typeof(string))
                return value;
            if (type.IsEnum)
                return Enum.Parse(type, value);
            if (type.GetField(value, BindingFlags.Public | BindingFlags.Static) is FieldInfo named)
                return named.GetValue(null);
            var number = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : NamedSizes[value];
            return System.Convert.ChangeType(number, type, CultureInfo.InvariantCulture);
        }
    }
}
