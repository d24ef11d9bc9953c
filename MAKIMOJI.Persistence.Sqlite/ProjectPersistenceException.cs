/*
 * Defines the failures the repository reports for opening and creating projects: a base type with
 * a message and an optional inner exception, and three sealed subtypes that each build a fixed
 * message naming the path.
 */
using System;

namespace MAKIMOJI.Persistence.Sqlite
{
    /// <summary>
    /// Base of every project open and create failure that the repository reports as its own.
    /// </summary>
    public class ProjectPersistenceException : Exception
    {
        public ProjectPersistenceException(string message)
            : base(message)
        {
        }

        public ProjectPersistenceException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The repository tests show that the existing file keeps its contents when this is thrown.
    /// </summary>
    public sealed class ProjectAlreadyExistsException : ProjectPersistenceException
    {
        public ProjectAlreadyExistsException(string path)
            : base("A MAKIMOJI project already exists at " + path + ".")
        {
        }
    }

    public sealed class ProjectCorruptException : ProjectPersistenceException
    {
        public ProjectCorruptException(string path, Exception innerException)
            : base("The MAKIMOJI project is damaged or is not a project file: " + path + ".", innerException)
        {
        }
    }

    public sealed class UnsupportedProjectVersionException : ProjectPersistenceException
    {
        public UnsupportedProjectVersionException(string path, int version)
            : base("The MAKIMOJI project uses unsupported version "
                + version.ToString(System.Globalization.CultureInfo.InvariantCulture) + ": " + path + ".")
        {
        }
    }
}
