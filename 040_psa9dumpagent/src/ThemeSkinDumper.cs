/*
 * Exports a branding theme skin through the branding_theme API CLI into a temporary archive and
 * attaches that archive to the backup content of the given owner under the name "branding". A
 * missing skin is skipped; other failures are reported through onError instead of being thrown.
 */
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;
using System;
using System.Collections.Generic;

namespace psa9dumpagent
{
    namespace Dumpers
    {
        internal sealed class ThemeSkinDumper : Dumper
        {
            public ThemeSkinDumper(Psa9DumpAgent dumpAgent)
                : base(dumpAgent)
            {
            }

            public void dumpThemeSkin(string skinName, IContentOwner contentOwner)
            {
                // Null, empty or whitespace-only names do nothing.
                if (string.IsNullOrWhiteSpace(skinName))
                {
                    return;
                }

                try
                {
                    const int SNAP_NONEXISTING = 13;
                    Dictionary<string, string> args = new Dictionary<string, string>();
                    // --pack is passed as a flag with a null value; -name and -destination carry
                    // the skin name and archive path.
                    args.Add("--pack", null);
                    args.Add("-name", skinName);
                    string zipPath = CommonEnv.GetTempFileName("tsd-dts-dest");
                    args.Add("-destination", zipPath);
                    try
                    {
                        this.DumpEnv.execApiCli("branding_theme", args);
                        ContentBuilder cb = this.DumpAgent.CreateContentBuilder();
                        cb.AddFileToContent(contentOwner, CidType.THEME_SKIN, zipPath, contentOwner, "branding");
                    }
                    catch (ApiCliExecutionException e)
                    {
                        // Only the SNAP_NONEXISTING exit code is swallowed, leaving nothing added;
                        // any other code is rethrown to the outer catch.
                        if (e.ExecutionResult.ExitCode != SNAP_NONEXISTING)
                            throw;
                    }
                    finally
                    {
                        // The temporary archive is deleted in every case, including after it was
                        // added to the content.
                        ixvarel.FileUtils.DeleteFile(zipPath);
                    }
                }
                catch (Exception unableToDumpThemeSkin)
                {
                    // Any failure, including a rethrown CLI error, is reported here and not passed
                    // to the caller.
                    DumpEnv.onError("Unable to dump theme skin", unableToDumpThemeSkin);
                }
            }
        }
    }
}
