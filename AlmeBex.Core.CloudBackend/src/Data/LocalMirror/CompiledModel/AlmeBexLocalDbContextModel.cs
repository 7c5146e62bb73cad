using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;

#pragma warning disable 219, 612, 618
#nullable disable

namespace AlmeBex.Core.CloudBackend.Data.LocalMirror.CompiledModel
{
    [DbContext(typeof(AlmeBexLocalDbContext))]
    public partial class AlmeBexLocalDbContextModel : RuntimeModel
    {
        /// <summary>
        /// Holds only what the files here define. EF Core 10 will not compile a model with query
        /// filters (Users, Books), so the context builds its model at run time and nothing passes
        /// this to UseModel.
        /// </summary>
        private static AlmeBexLocalDbContextModel _instance;
        public static IModel Instance => _instance;

        /// <summary>
        /// When this switch is present and true, Initialize runs on the calling thread.
        /// </summary>
        private static readonly bool _useOldBehavior31751 =
            AppContext.TryGetSwitch("Microsoft.EntityFrameworkCore.Issue31751", out var enabled31751) && enabled31751;

        static AlmeBexLocalDbContextModel()
        {
            var model = new AlmeBexLocalDbContextModel();

            if (_useOldBehavior31751)
            {
                model.Initialize();
            }
            else
            {
                // 10 * 1024 * 1024 = 10,485,760 bytes of stack, so initializing a large model
                // doesn't overflow it.
                var thread = new Thread(RunInitialization, 10 * 1024 * 1024);
                thread.Start();
                // Join blocks until Initialize returns, so Customize never sees a half-built
                // model.
                thread.Join();

                void RunInitialization()
                {
                    model.Initialize();
                }
            }

            model.Customize();
            // Assigned last, so the model is published only after initialization and
            // customization.
            _instance = model;
        }

        private void Initialize()
        {
            Customize();
        }

        /// <summary>
        /// If no other part implements this, every call to it does nothing.
        /// </summary>
        partial void Customize();
    }
}
