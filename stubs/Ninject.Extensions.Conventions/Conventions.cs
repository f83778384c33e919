// Stand-in of Ninject.Extensions.Conventions (not served): only the members the suite calls,
// Bind(x => x.FromThisAssembly()[.IncludingNonePublicTypes()].SelectAllClasses().BindDefaultInterfaces()).
// It scans the calling module's assembly and binds each concrete class to its default interfaces
// (those whose name without the leading "I" ends the class name, e.g. IFoo and IBarFoo for BarFoo).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Ninject.Syntax;

namespace Ninject.Extensions.Conventions
{
    public static class ExtensionsForIKernel
    {
        public static void Bind(this IBindingRoot kernel, Action<IFromSyntax> configure)
        {
            var syntax = new ConventionSyntax(kernel);
            configure(syntax);
        }
    }

    public interface IFromSyntax
    {
        IIncludingNonePublicTypesSelectSyntax FromThisAssembly();
    }

    public interface IIncludingNonePublicTypesSelectSyntax : ISelectSyntax
    {
        ISelectSyntax IncludingNonePublicTypes();
    }

    public interface ISelectSyntax
    {
        IBindSyntax SelectAllClasses();
    }

    public interface IBindSyntax
    {
        void BindDefaultInterfaces();
    }

    internal class ConventionSyntax : IFromSyntax, IIncludingNonePublicTypesSelectSyntax, IBindSyntax
    {
        private readonly IBindingRoot _kernel;
        private Assembly _assembly;
        private bool _includeNonPublic;

        public ConventionSyntax(IBindingRoot kernel)
        {
            _kernel = kernel;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IIncludingNonePublicTypesSelectSyntax FromThisAssembly()
        {
            _assembly = Assembly.GetCallingAssembly();
            return this;
        }

        public ISelectSyntax IncludingNonePublicTypes()
        {
            _includeNonPublic = true;
            return this;
        }

        public IBindSyntax SelectAllClasses()
        {
            return this;
        }

        public void BindDefaultInterfaces()
        {
            var classes = _assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition
                && !t.IsDefined(typeof(CompilerGeneratedAttribute), false)
                && (_includeNonPublic || t.IsPublic || t.IsNestedPublic));
            foreach (var type in classes)
            {
                foreach (var service in DefaultInterfaces(type))
                {
                    _kernel.Bind(service).To(type);
                }
            }
        }

        private static IEnumerable<Type> DefaultInterfaces(Type type)
        {
            var className = StripArity(type.Name);
            return type.GetInterfaces().Where(i => i.Name.StartsWith("I")
                && className.EndsWith(StripArity(i.Name).Substring(1), StringComparison.Ordinal)
                && !i.ContainsGenericParameters);
        }

        private static string StripArity(string name)
        {
            var tick = name.IndexOf('`');
            return tick < 0 ? name : name.Substring(0, tick);
        }
    }
}
