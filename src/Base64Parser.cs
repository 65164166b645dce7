/*
 * Turns an image given as a web address, a file path or base64 text into a full-size image plus
 * two scaled copies, then writes all three as PNG files under the configured thumbnail path.
 * StringConverter fills the shared image slots and ThumbSaver reads them afterwards, so each save
 * must follow a successful conversion of the same image. Both methods report problems by logging
 * and returning false or an empty string instead of throwing. IsInsideDirectory keeps the chosen
 * file name from leading out of its target folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;

namespace DataImporter
{
    public class Base64Parser
    {
        /// <summary>
        /// Slots 0 and 1 hold the 40 and 100 thumbnails and slot 2 the full image; the array is
        /// static, so every instance shares the images of the last conversion.
        /// </summary>
        static private Image[] thumbs = new Image[3];

        public bool StringConverter(string[] filesNImgs)
        {
            /*
             * in: (Image_name, image as URL, file path or base64 string, source file) = filesNImgs
             * out: thumbnails of width 40 and 100 plus the full image, kept for ThumbSaver
             */

            int[] thumbSize = { 40, 100 };

            // The images of the previous call are released, so a failing call leaves none behind
            // for ThumbSaver.
            for (int i = 0; i < thumbs.Length; i++)
            {
                thumbs[i]?.Dispose();
                thumbs[i] = null;
            }

            //Parses img string into image
            try
            {
                // Any text beginning with "http", "https" included, is fetched over the web; other
                // text is tested as a path and otherwise treated as base64.
                if (filesNImgs[1].StartsWith("http"))
                {
                    HttpWebResponse response = sharedMethods.WebStream(filesNImgs[1]);
                    if (response != null)
                    {
                        // The image is read into memory and the response closed, so that its
                        // connection is free for the next request.
                        using (response)
                        {
                            MemoryStream image = new MemoryStream();
                            response.GetResponseStream().CopyTo(image);
                            thumbs[2] = Image.FromStream(image);
                        }
                    }
                    else
                    {
                        // WebStream has logged the failed request.
                        return false;
                    }
                }
                else if (filesNImgs[1].StartsWith(@"\\") || (filesNImgs[1].Length > 1 && filesNImgs[1][1] == ':'))
                {
                    // Reached for UNC paths starting with \\ and for drive paths. "C:/img/a.jpg"
                    // is opened as "C:\img\a.jpg". The image is copied, so the file is not held.
                    using (Image fromFile = Image.FromFile(filesNImgs[1].Replace ("/", @"\")))
                    {
                        thumbs[2] = new Bitmap(fromFile);
                    }
                }
                else
                {
                    // StringToImage rethrows base64 errors, and the catch below turns them into a
                    // logged false.
                    thumbs[2] = StringToImage(filesNImgs[1]);
                }
            }
            catch (Exception ex)
            {
                sharedMethods.Logger("ERROR: The image " + filesNImgs[0] + " from File " + filesNImgs[2] + " could not be converted\r\n" + ex);
                return false;
            }
            //Scales image down to biggest thumbsize
            try
            {
                // Slot i receives the thumbnail for thumbSize[i], matching the folder order
                // ThumbSaver uses. If StringToImage returned null, reading its Width throws here
                // and the method returns false.
                for (int i = 0; i < thumbSize.Length; i++)
                {
                    thumbs[i] = ThumbScaler(thumbs[2], thumbSize[i]);
                }
            }
            catch (Exception ex)
            {
                sharedMethods.Logger("ERROR: Scaling Image " + filesNImgs[0] + " from File " + filesNImgs[2] + " to a thumbnail of failed\r\n" + ex);
                return false;
            }
            return true;
        }

        private Image StringToImage(string base64String)
        {
            try
            {
                // Characters beyond the last full group of four are dropped, so a 10-character
                // string keeps only its first 8.
                if (base64String.Length % 4 != 0)
                {
                    base64String = base64String.Remove(base64String.Length - base64String.Length % 4);
                }
                byte[] imageBytes = Convert.FromBase64String(base64String);
                if (imageBytes != null)
                {
                    ImageConverter converter = new ImageConverter();
                    return converter.ConvertFrom(imageBytes) as Image;
                }
                return null;
            }
            catch (Exception ex)
            {
                throw new Exception("ERROR: Base64-File could not be converted\r\n" + ex);
            }
        }
        
        private Image ThumbScaler(Image thumb, int _width)
        {
            int height = _width;
            int width = _width;

            // The longer side is set to _width and the shorter one scaled by the ratio: 800x400 at
            // 40 gives 40x20, 400x800 gives 20x40, and a square image takes the else branch and
            // stays 40x40.
            double ratio = (double)thumb.Width / thumb.Height;
            if (ratio > 1)
            {
                height = (int)(height / ratio);
            }
            else
            {
                width = (int)(width * ratio);
            }
            return thumb.GetThumbnailImage(width, height, null, IntPtr.Zero);
        }


        /// <summary>
        /// Returns the bare file name used in all three folders, or an empty string after logging
        /// any failure; files written before a failing save stay on disk.
        /// </summary>
        public string ThumbSaver(string _imgName)
        {
            string assembledName = _imgName + ".png";
            int ext = 1;
            //Saves resulting thumbnails into the configured thumbnail path
            try
            {
                string[] dirs =
                {
                    (@"img_w40"),
                    (@"img_w100"),
                    (@"img")
                };

                //Make sure directories exist
                for (int i = 0; i < dirs.Length; i++)
                {
                    // Each folder is the configured thumbnail path joined with a fixed subfolder
                    // name, and missing ones are created before any file is written.
                    string dir = Path.Combine(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_db_thumbnail_path"), dirs[i]);
                    if (!Directory.Exists(dir))
                    {
                        try
                        {
                            Directory.CreateDirectory(dir);
                        }
                        catch (Exception ex)
                        {
                            sharedMethods.Logger("\r\nERROR: The necessary directory " + dirs[i] + "does not exist and could not be created.\r\nThumbnail" + _imgName + " could not be saved\r\n" + ex + "\r\n");
                            return "";
                        }
                    }
                }

                //Find valid file name
                string dir40 = Path.Combine(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_db_thumbnail_path"), dirs[0]);
                string dir100 = Path.Combine(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_db_thumbnail_path"), dirs[1]);
                string dirImg = Path.Combine(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_db_thumbnail_path"), dirs[2]);

                // If name.png exists in any of the three folders, suffixes count up from 1 until
                // no folder has that name: with a.png and a_1.png present, the result is a_2.png.
                if (File.Exists(Path.Combine(dir40,  _imgName + ".png")) || File.Exists(Path.Combine(dir100, _imgName + ".png")) || File.Exists(Path.Combine(dirImg, _imgName + ".png")))
                {
                    while (File.Exists(Path.Combine(dir40, _imgName + "_" + ext + ".png")) || File.Exists(Path.Combine(dir100, _imgName + "_" + ext + ".png")) || File.Exists(Path.Combine(dirImg, _imgName + "_" + ext + ".png")))
                    {
                        ext++;
                    }
                    assembledName = _imgName + "_" + ext + ".png";
                }
                else
                {
                    assembledName = _imgName + ".png";
                }

                // dirs[i] and thumbs[i] share an index, so the 40 thumbnail goes to img_w40, the
                // 100 one to img_w100 and the full image to img.
                for (int i = 0; i < dirs.Length; i++)
                {
                    try
                    {
                        string sizeDir = Path.Combine(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_db_thumbnail_path"), dirs[i]);
                        string targetFile = Path.Combine(sizeDir, assembledName);
                        // A name holding parts such as "..\" could resolve outside sizeDir; such a
                        // name stops the save before anything is written there.
                        if (!IsInsideDirectory(sizeDir, targetFile))
                        {
                            sharedMethods.Logger("ERROR: Thumbnail" + _imgName + " could not be saved, the name leads outside of " + sizeDir + "\r\n");
                            return "";
                        }
                        thumbs[i].Save(targetFile, ImageFormat.Png);
                    }
                    catch (Exception ex)
                    {
                        sharedMethods.Logger("ERROR: Thumbnail" + _imgName + " could not be saved\r\n" + ex + "\r\n");
                        return "";
                    }
                    
                }
            }

            catch (Exception ex)
            {
                sharedMethods.Logger("ERROR: thumbnail " + assembledName + " could not be saved\r\n" + ex);
                return "";
            }
            // The bare name, such as "a_1.png".
            return assembledName;  //return path to image
        }

        private static bool IsInsideDirectory(string dir, string path)
        {
            // The base gets exactly one trailing separator, so a sibling folder such as img_w40
            // does not pass as lying inside img; the prefix test ignores case.
            string baseFull = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }
    }
}
