// Stand-in for the .NET Framework's System.Configuration.Install (Mono's installer classes do
// nothing): an installer runs its OnBefore/OnAfter steps around the same call on each child
// installer, the children sharing its context.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace System.Configuration.Install
{
    public class Installer : Component
    {
        private readonly InstallerCollection _installers = new InstallerCollection();

        public InstallerCollection Installers { get { return _installers; } }

        public InstallContext Context { get; set; }

        /// <summary>
        /// A null state is passed on here without a check, while the .NET Framework's Install
        /// throws ArgumentException for it.
        /// </summary>
        public virtual void Install(IDictionary stateSaver)
        {
            OnBeforeInstall(stateSaver);
            foreach (Installer installer in ChildrenWithContext()) installer.Install(stateSaver);
            OnAfterInstall(stateSaver);
        }

        public virtual void Commit(IDictionary savedState)
        {
            OnCommitting(savedState);
            foreach (Installer installer in ChildrenWithContext()) installer.Commit(savedState);
            OnCommitted(savedState);
        }

        /// <summary>
        /// Here and in Uninstall the children run first to last and share the parent's dictionary,
        /// unlike the .NET Framework, which rolls back and uninstalls them in reverse order, each
        /// with its own nested saved state.
        /// </summary>
        public virtual void Rollback(IDictionary savedState)
        {
            OnBeforeRollback(savedState);
            foreach (Installer installer in ChildrenWithContext()) installer.Rollback(savedState);
            OnAfterRollback(savedState);
        }

        public virtual void Uninstall(IDictionary savedState)
        {
            OnBeforeUninstall(savedState);
            foreach (Installer installer in ChildrenWithContext()) installer.Uninstall(savedState);
            OnAfterUninstall(savedState);
        }

        protected virtual void OnBeforeInstall(IDictionary savedState) { }
        protected virtual void OnAfterInstall(IDictionary savedState) { }
        protected virtual void OnCommitting(IDictionary savedState) { }
        protected virtual void OnCommitted(IDictionary savedState) { }
        protected virtual void OnBeforeRollback(IDictionary savedState) { }
        protected virtual void OnAfterRollback(IDictionary savedState) { }
        protected virtual void OnBeforeUninstall(IDictionary savedState) { }
        protected virtual void OnAfterUninstall(IDictionary savedState) { }

        private Collection<Installer> ChildrenWithContext()
        {
            foreach (Installer installer in _installers) installer.Context = Context;
            return _installers;
        }
    }

    public class InstallerCollection : Collection<Installer>
    {
        public void AddRange(Installer[] value)
        {
            foreach (Installer installer in value) Add(installer);
        }
    }

    // The parameters of an install, from /name=value arguments; names are case-insensitive.
    public class InstallContext
    {
        private readonly StringDictionary _parameters = new StringDictionary();

        public InstallContext(string[] commandLine)
        {
            foreach (string argument in commandLine)
            {
                int equals = argument.IndexOf('=');
                if ((argument.StartsWith("/") || argument.StartsWith("-")) && equals > 1)
                    _parameters[argument.Substring(1, equals - 1)] = argument.Substring(equals + 1);
            }
        }

        public StringDictionary Parameters { get { return _parameters; } }
    }

    public class InstallException : SystemException
    {
        public InstallException(string message) : base(message) { }
    }
}
