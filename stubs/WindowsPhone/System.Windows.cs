// Stand-in for Silverlight for Windows Phone (System.Windows): the application, the element tree, resources,
// one-way bindings and the XAML loader, with only the members that SpeedyText and its XAML use. It renders nothing.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Xml.Linq;

namespace System.Windows.Markup
{
    // Names the property that a XAML element's children go to
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}

namespace System.Windows
{
    public enum Visibility { Visible, Collapsed }

    public enum HorizontalAlignment { Left, Center, Right, Stretch }

    public enum VerticalAlignment { Top, Center, Bottom, Stretch }

    public struct Size
    {
        public Size(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; set; }
        public double Height { get; set; }
    }

    public class RoutedEventArgs : EventArgs { }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs { }

    public class ResourceDictionary : Dictionary<object, object> { }

    public class Application
    {
        public Application()
        {
            Current = this;
        }

        public static Application Current { get; private set; }

        public ResourceDictionary Resources { get; } = new ResourceDictionary();

        public IList ApplicationLifetimeObjects { get; } = new List<object>();

        public UIElement RootVisual { get; set; }

        /// <summary>
        /// The empty add and remove drop every handler, so nothing is ever raised, whereas
        /// Silverlight raises UnhandledException for exceptions the app does not catch.
        /// </summary>
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException { add { } remove { } }

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            XamlBuilder.Load(component, resourceLocator);
        }
    }

    public class UIElement
    {
        public Visibility Visibility { get; set; }

        public event EventHandler<MouseButtonEventArgs> MouseLeftButtonUp;

        internal void RaiseMouseLeftButtonUp()
        {
            MouseLeftButtonUp?.Invoke(this, new MouseButtonEventArgs());
        }
    }

    public class FrameworkElement : UIElement
    {
        private object dataContext;
        private readonly List<BindingExpression> bindings = new List<BindingExpression>();

        internal readonly List<FrameworkElement> Logical = new List<FrameworkElement>();
        internal Dictionary<string, object> NameScope;

        public string Name { get; set; }
        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;
        public ResourceDictionary Resources { get; } = new ResourceDictionary();
        public FrameworkElement Parent { get; private set; }

        public event EventHandler<RoutedEventArgs> Loaded;

        // Inherited from the parent unless set here; setting it re-reads the bindings below
        public object DataContext
        {
            get { return dataContext ?? Parent?.DataContext; }
            set { dataContext = value; Refresh(); }
        }

        public object FindName(string name)
        {
            return NameScope != null && NameScope.TryGetValue(name, out object element) ? element : null;
        }

        internal void RaiseLoaded()
        {
            Loaded?.Invoke(this, new RoutedEventArgs());
        }

        internal void Adopt(object child)
        {
            if (child is FrameworkElement element)
            {
                element.Parent = this;
                Logical.Add(element);
            }
        }

        internal void SetBinding(PropertyInfo property, string path, object source)
        {
            BindingExpression binding = new BindingExpression(this, property, path, source);
            bindings.Add(binding);
            binding.Update();
        }

        private void Refresh()
        {
            foreach (BindingExpression binding in bindings)
            {
                binding.Update();
            }
            foreach (FrameworkElement child in Logical.Where(c => c.dataContext == null))
            {
                child.Refresh();
            }
        }
    }

    // A one-way {Binding}: reads its path from the source or the DataContext, and again whenever an object on
    // the path raises PropertyChanged for the next step
    internal class BindingExpression
    {
        private readonly FrameworkElement target;
        private readonly PropertyInfo property;
        private readonly string path;
        private readonly object source;
        private readonly List<Action> unsubscribe = new List<Action>();

        internal BindingExpression(FrameworkElement target, PropertyInfo property, string path, object source)
        {
            this.target = target;
            this.property = property;
            this.path = path;
            this.source = source;
        }

        internal void Update()
        {
            unsubscribe.ForEach(u => u());
            unsubscribe.Clear();

            object value = source ?? target.DataContext;
            foreach (string step in path.Split('.', StringSplitOptions.RemoveEmptyEntries))
            {
                if (value == null)
                {
                    break;
                }
                if (value is INotifyPropertyChanged notifier)
                {
                    PropertyChangedEventHandler handler = (s, e) => { if (e.PropertyName == step) Update(); };
                    notifier.PropertyChanged += handler;
                    unsubscribe.Add(() => notifier.PropertyChanged -= handler);
                }
                value = value.GetType().GetProperty(step, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)?.GetValue(value);
            }

            property.SetValue(target, property.PropertyType == typeof(string) ? value?.ToString() : value);
        }
    }

    // Builds elements from XAML embedded in the app: properties from attributes, x:Name, x:Key resources, events
    // hooked to the component's handlers, property elements, attached properties and templates
    internal class XamlBuilder
    {
        internal const string X = "http://schemas.microsoft.com/winfx/2006/xaml";
        private const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        private static readonly string[] PresentationNamespaces = { "System.Windows.Controls", "System.Windows", "System.Windows.Shapes" };

        private readonly object component;
        private readonly Dictionary<string, object> names = new Dictionary<string, object>();
        private readonly List<object> ancestors = new List<object>();

        private XamlBuilder(object component)
        {
            this.component = component;
        }

        internal static XElement Read(Assembly assembly, string path)
        {
            using (Stream stream = assembly.GetManifestResourceStream(path.TrimStart('/')))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("no XAML at " + path);
                }
                return XElement.Load(stream);
            }
        }

        internal static void Load(object component, Uri uri)
        {
            string path = uri.OriginalString.Substring(uri.OriginalString.IndexOf(";component/") + 11);
            XamlBuilder builder = new XamlBuilder(component);
            builder.Fill(component, Read(component.GetType().Assembly, path));
            if (component is FrameworkElement root)
            {
                root.NameScope = builder.names;
            }
        }

        // A template's content is built anew for each use, with names of its own
        internal static FrameworkElement Build(FrameworkTemplate template)
        {
            XamlBuilder builder = new XamlBuilder(template.Component);
            FrameworkElement root = (FrameworkElement)builder.Create(template.Content);
            root.NameScope = builder.names;
            return root;
        }

        private object Create(XElement element)
        {
            Type type = ResolveType(element.Name);
            object created = Activator.CreateInstance(type);
            if (created is FrameworkTemplate template)
            {
                template.Content = element.Elements().FirstOrDefault();
                template.Component = component;
                return template;
            }
            Fill(created, element);
            return created;
        }

        private void Fill(object target, XElement element)
        {
            ancestors.Add(target);
            foreach (XAttribute attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                SetAttribute(target, attribute);
            }

            foreach (XElement child in element.Elements())
            {
                string[] parts = child.Name.LocalName.Split('.');
                if (parts.Length == 1)
                {
                    Add(target, target.GetType().GetCustomAttribute<ContentPropertyAttribute>(true).Name, Create(child));
                }
                else if (target.GetType().GetProperty(parts[1]) != null)
                {
                    foreach (XElement value in child.Elements())
                    {
                        Add(target, parts[1], Create(value), (string)value.Attribute(XName.Get("Key", X)));
                    }
                }
                else
                {
                    // An attached property, such as the Toolkit's ContextMenuService.ContextMenu
                    object value = Create(child.Elements().First());
                    ResolveType(child.Name.Namespace + parts[0]).GetMethod("Set" + parts[1]).Invoke(null, new[] { target, value });
                }
            }
            ancestors.RemoveAt(ancestors.Count - 1);
        }

        private static void Add(object target, string propertyName, object value, string key = null)
        {
            PropertyInfo property = target.GetType().GetProperty(propertyName);
            object current = property.GetValue(target);
            if (current is ResourceDictionary resources)
            {
                resources[key] = value;
                return;
            }
            if (current is IList list)
            {
                list.Add(value);
            }
            else
            {
                property.SetValue(target, value);
            }
            (target as FrameworkElement)?.Adopt(value);
        }

        private void SetAttribute(object target, XAttribute attribute)
        {
            string name = attribute.Name.LocalName;
            string value = attribute.Value;
            if (attribute.Name.Namespace == X)
            {
                if (name == "Name")
                {
                    names[value] = target;
                    ((FrameworkElement)target).Name = value;
                }
                return;
            }

            EventInfo eventInfo = target.GetType().GetEvent(name);
            if (eventInfo != null)
            {
                MethodInfo handler = component.GetType().GetMethod(value, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                eventInfo.AddEventHandler(target, Delegate.CreateDelegate(eventInfo.EventHandlerType, component, handler));
                return;
            }

            PropertyInfo property = target.GetType().GetProperty(name);
            if (value.StartsWith("{Binding"))
            {
                // {Binding Path} or {Binding Path, Source={StaticResource Key}}
                string path = "";
                object source = null;
                foreach (string part in value.Substring(8, value.Length - 9).Split(',').Select(p => p.Trim()))
                {
                    if (part.StartsWith("Source="))
                    {
                        source = Resource(part.Substring(7));
                    }
                    else
                    {
                        // Any part other than Source=, such as Mode=TwoWay or Converter=...,
                        // becomes the path, and the binding stays one-way, whereas Silverlight
                        // applies those parts as settings of the binding.
                        path = part.StartsWith("Path=") ? part.Substring(5) : part;
                    }
                }
                ((FrameworkElement)target).SetBinding(property, path, source);
            }
            else if (value.StartsWith("{StaticResource "))
            {
                property.SetValue(target, Resource(value));
            }
            else
            {
                property.SetValue(target, Convert(value, property.PropertyType));
            }
        }

        // {StaticResource Key}: from the elements being built, innermost first, then from the application
        private object Resource(string markup)
        {
            string key = markup.Substring(16, markup.Length - 17).Trim();
            for (int i = ancestors.Count - 1; i >= 0; --i)
            {
                if (ancestors[i] is FrameworkElement element && element.Resources.TryGetValue(key, out object resource))
                {
                    return resource;
                }
            }
            // A key found nowhere throws KeyNotFoundException from the dictionary, whereas
            // Silverlight's XAML parser reports a missing static resource as a XamlParseException.
            return Application.Current.Resources[key];
        }

        private static object Convert(string value, Type type)
        {
            if (type.IsEnum)
            {
                return Enum.Parse(type, value);
            }
            if (type == typeof(Uri))
            {
                return new Uri(value, UriKind.RelativeOrAbsolute);
            }
            // Only enums, URIs, object and IConvertible types are handled, so text such as a
            // colour name for a Brush property throws here, whereas Silverlight's XAML parser
            // applies that type's converter.
            return type == typeof(object) ? value : System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        // The presentation namespace, or clr-namespace:Name;assembly=Assembly (looked up in every loaded assembly)
        private static Type ResolveType(XName name)
        {
            IEnumerable<string> namespaces = name.NamespaceName == Presentation
                ? PresentationNamespaces
                : new[] { name.NamespaceName.Substring("clr-namespace:".Length).Split(';')[0] };
            foreach (string ns in namespaces)
            {
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type type = assembly.GetType(ns + "." + name.LocalName);
                    if (type != null)
                    {
                        return type;
                    }
                }
            }
            throw new InvalidOperationException("unknown XAML element " + name);
        }
    }
}
