/*
 * Base class for the embedded flashing tools. Subclasses fill Tool and ResourceDependence in their
 * constructors and override Export, which calls CreateTemporary and then ExportResource for each
 * file. DeleteTemporary later removes those same files and the folder.
 */
using Fenrilio.Bsl.Control.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using Fenrilio.Bsl.Control.interfaces;

namespace Fenrilio.Bsl.Control.Updaters.Tools
{
    public class UpdateTool
    {
        public string TempFolder { get; protected set; }
        public string ToolPath { get; protected set; }
        public ToolType Tool { get; protected set; }
        public List<Dependence> ResourceDependence { get; protected set; }

        //Exporta los ejecutables a una carpeta temporal
        protected void ExportResource(byte[] resource,string path)
        {
            // StreamWriter creates the file or overwrites an existing one. The bytes are written
            // unchanged through its underlying stream.
            BinaryWriter writer = new BinaryWriter(new StreamWriter(path).BaseStream);
            writer.Write(resource);
            writer.Close();                        
        }  
        
        protected bool CreateTemporary()
        {
            try
            {
                // There is one folder per ToolType under the user's temp path, for example a
                // folder named BSLDEMO2, so different tools never share files.
                TempFolder = Path.Combine(Path.GetTempPath(), Tool.ToString());

                if(!Directory.Exists(TempFolder))
                {
                    Directory.CreateDirectory(TempFolder);
                }

                return true;
            }
            catch(Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A plain UpdateTool cannot export, and Updater treats a false return as a tool that could
        /// not be prepared.
        /// </summary>
        public virtual bool Export()
        {
            return false;
        }

        public void DeleteTemporary()
        {
            try
            {
                foreach (Dependence d in ResourceDependence)
                {
                    string pathFile = Path.Combine(TempFolder ,d.FileName);
                    if(File.Exists(pathFile))
                    {
                        File.Delete(pathFile);
                    }
                }

                // Directory.Delete without recursion throws if any file not listed in
                // ResourceDependence remains. The empty catch then leaves the folder in place.
                if(Directory.Exists(TempFolder))
                {
                    Directory.Delete(TempFolder);
                }   

            }
            catch
            {

            }
        }
    }
}
