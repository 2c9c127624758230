using System;
using System.IO;

namespace PelnoVo.Tests
{
    // A folder of its own for each test, removed after it.
    public abstract class WithTempDirectory : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder. The "N" form
        /// of the Guid keeps the names apart.
        /// </summary>
        protected readonly string m_dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pelnovo-" + Guid.NewGuid().ToString("N"))).FullName;

        public virtual void Dispose()
        {
            // true removes the contents as well.
            Directory.Delete(m_dir, true);
        }
    }
}
