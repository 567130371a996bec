/*
 * Static checks that classify an exception as an assembly-loading failure and compare two
 * versions; ShouldOfferReinstall gives the same answer as IsLoaderFailure.
 */
using System;
using System.IO;

namespace Cydatra.Core {
    /// <summary>
    /// Признаки повреждённой установки: сбой загрузки сборок и расхождение версий.
    /// </summary>
    public static class InstallIntegrity {
        public static bool IsLoaderFailure(Exception error) {
            // Uses "is", so subclasses of these exception types also count.
            return error is TypeLoadException || error is BadImageFormatException || error is FileLoadException
                || error is FileNotFoundException || error is MissingMemberException;
        }

        public static bool Mismatched(Version app, Version core) {
            // A null on either side reports no mismatch.
            if (app == null || core == null) {
                return false;
            }

            // Version.Equals compares every component, so 1.2 and 1.2.0 count as mismatched.
            return !app.Equals(core);
        }

        public static bool ShouldOfferReinstall(Exception error) {
            return IsLoaderFailure(error);
        }
    }
}
