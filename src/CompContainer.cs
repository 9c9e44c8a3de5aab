using System;
using System.ComponentModel.Composition.Hosting;

namespace SAP.VE.FileTransfer
{
    /// <summary>
    /// Hands out the composition container that ComServer builds, to code that MEF does not create.
    /// </summary>
    static class CompContainer
    {
        private static Func<CompositionContainer> _containerProvider;

        public static void SetContainerProvider(Func<CompositionContainer> containerProvider)
        {
            _containerProvider = containerProvider;
        }

        public static CompositionContainer Current
        {
            get { return _containerProvider(); }
        }
    }
}
