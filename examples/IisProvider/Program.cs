// Example of the IIS provider (002), playing the part of its native caller: gets the factory, lists
// the sites with their applications, virtual directories and default documents, the global default
// documents and handlers, and given a site and a file name adds that file to the site's default
// documents and commits.
//   IisProvider
//   IisProvider "Default Web Site" index.php
using System;
using IIS7NativeProvider;
using Microsoft.Web.Administration;

static class Program
{
    static void Main(string[] args)
    {
        using (ServerManagerFactory factory = ServerManagerFactory.create())
        {
            foreach (Site site in factory.getSites())
            {
                Console.WriteLine("site {0}", site.Name);
                foreach (Application app in site.Applications)
                {
                    Console.WriteLine("  application {0}", app.Path);
                    foreach (VirtualDirectory dir in app.VirtualDirectories)
                        Console.WriteLine("    virtual directory {0} -> {1}", dir.Path, dir.PhysicalPath);
                }
                foreach (DefaultDocumentElement document in factory.getDefaultDocumentSection(site.Name).files)
                    Console.WriteLine("  default document {0}", document.file);
            }

            DefaultDocumentSection defaultDocuments = factory.getGlobalDefaultDocumentSection();
            Console.WriteLine("default documents enabled: {0}", defaultDocuments.enabled);
            foreach (DefaultDocumentElement document in defaultDocuments.files)
                Console.WriteLine("  {0}", document.file);
            HandlerSection handlers = factory.getGlobalHandlerSection();
            Console.WriteLine("handlers, access policy {0}:", handlers.accessPolicy);
            foreach (HandlerElement handler in handlers.Handlers)
                Console.WriteLine("  {0} {1} {2}", handler.Name, handler.Path, handler.Verb);

            if (args.Length == 2)
            {
                factory.getDefaultDocumentSection(args[0]).files.Add(args[1]);
                factory.commit();
                Console.WriteLine("{0}: default document {1} added", args[0], args[1]);
            }
        }
    }
}
