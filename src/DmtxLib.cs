/*
 * Builds a laser command string from lettered parameters, renders it as a QR or Data Matrix
 * barcode SVG with ZXing, and reads the command back from such a file. Each Parameter pairs a
 * one-letter code with a value. ClassDatamatrixParams holds six of them and parses a
 * comma-separated command back into them. CreateDatamatrixImage joins the parameters for the
 * chosen machine model, optionally writes a scaled SVG whose desc element stores the type and
 * command, and returns a ClassDatamatrixImg. ReadDatamatrix recovers the type and command from
 * that desc text, so it depends on the exact layout the writer produces.
 */
using System;
using System.IO;

using ZXing;
using ZXing.QrCode;
using ZXing.Datamatrix;

namespace DmtxLib
{   
    /// <summary>
    /// Pairs the single character that prefixes a value in the command string with the value
    /// itself; SetParams matches on the code, and CreateDatamatrixImage writes it before the value.
    /// </summary>
    public class Parameter{
        public char Code;
        public string Value;

        public Parameter(char code, string value){
            Code = code;
            Value = value;
        }

    }

    /// <summary>
    /// This class contains the parameters, these parameters will be be transformed to datamatrix for the laser
    /// In teory, they are the laser command
    /// </summary>
    public class ClassDatamatrixParams
    {
        public Parameter CutFile;
        public Parameter LaserParameters;
        public Parameter Step;
        public Parameter MediaWidth;
        public Parameter WorkingMode;
        public Parameter CopiesToDo;

        /// <summary>
        /// Every value starts empty, so a six-field command built from a fresh instance is just the
        /// letters, "F,L,D,M,T,N".
        /// </summary>
        public ClassDatamatrixParams() {
            CutFile = new Parameter('F', "");
            LaserParameters = new Parameter('L', "");
            Step = new Parameter('D', "");
            MediaWidth = new Parameter('M', "");
            WorkingMode = new Parameter('T', "");
            CopiesToDo = new Parameter('N', "");
        }
        public ClassDatamatrixParams(string f_DatamatrixCode)
        {
            //Common
            CutFile = new Parameter('F', "");
            LaserParameters = new Parameter('L', "");
            //Only Taurus code
            Step = new Parameter('D', "");
            MediaWidth = new Parameter('M', "");
            WorkingMode = new Parameter('T', "");
            CopiesToDo = new Parameter('N', "");
            
            // Values are assigned only after all six Parameter objects exist, because SetParams
            // compares each item against their codes.
            SetParams(f_DatamatrixCode);
        }

        /// <summary>
        /// Splits on every comma and takes each item's first character as the code and the rest as
        /// the value, so values must not contain commas. Example: "F12,L3,X9" sets CutFile to "12"
        /// and LaserParameters to "3", and the X item matches no code and is ignored. When a code
        /// repeats, the last item wins, and fields absent from the string keep their current value.
        /// </summary>
        public void SetParams(string f_DatamatrixCode)
        {
            string[] list = f_DatamatrixCode.Split(',');
            
            foreach (string item in list)
            {
                char code = item[0];
                string value = item.Remove(0, 1);

                //Comparte to envirement code
                //for gemini or taurus
                if (code == CutFile.Code)
                {
                    CutFile.Value = value;
                }
                else if (code == LaserParameters.Code)
                {
                    LaserParameters.Value = value;
                }
                else if (code == Step.Code)
                {
                    Step.Value = value;
                }
                else if (code == MediaWidth.Code)
                {
                    MediaWidth.Value = value;
                }
                else if (code == WorkingMode.Code)
                {
                    WorkingMode.Value = value;
                }
                else if (code == CopiesToDo.Code)
                {
                    CopiesToDo.Value = value;
                }
            }
        }

    }

    /// <summary>
    /// This class represent a datamatrix image for the editor
    /// </summary>
    public class ClassDatamatrixImg
    {
        public string TypeStr;
        public string Code;
        /// <summary>
        /// Built from Code in the two-argument constructor, so the command is parsed again whenever
        /// an image object is created that way.
        /// </summary>
        private ClassDatamatrixParams Params;

        /// <summary>
        /// Code stays null here; only the parameters are initialised, all empty.
        /// </summary>
        public ClassDatamatrixImg()
        {
            TypeStr = "DATAMATRIX";
            Params = new ClassDatamatrixParams();
        }
        public ClassDatamatrixImg(string f_type, string f_code)
        {
            TypeStr = f_type;
            Code = f_code;
            Params = new ClassDatamatrixParams(f_code);
        }
    }
   
    public class FuncDmtx{
        /// <summary>
        /// Model numbers compared in CreateDatamatrixImage; any other value leaves the command
        /// string empty.
        /// </summary>
        public static int TAURUS_MODEL = 0;
        public static int GEMINI_MODEL = 1;

        public static ClassDatamatrixImg CreateDatamatrixImage(string f_code_type, int f_DeviceDpi, ClassDatamatrixParams f_datamatrix_params, int f_machine_model){
            // Passing an empty file name skips writing, so only the command is built and returned.
            return CreateDatamatrixImage(f_code_type, f_DeviceDpi, f_datamatrix_params, f_machine_model, string.Empty);
        }
        public static ClassDatamatrixImg CreateDatamatrixImage(string f_code_type, int f_DeviceDpi, ClassDatamatrixParams f_datamatrix_params, int f_machine_model, string f_FileName){
            try{
                #region Create string code
                string code = "";
                if (f_machine_model == TAURUS_MODEL)
                {
                    // Six fields in the fixed order F, L, D, M, T, N, each written as letter plus
                    // value and joined by commas so SetParams can split them again.
                    code = f_datamatrix_params.CutFile.Code.ToString() + f_datamatrix_params.CutFile.Value + "," +
                        f_datamatrix_params.LaserParameters.Code.ToString() + f_datamatrix_params.LaserParameters.Value + "," +
                        f_datamatrix_params.Step.Code.ToString() + f_datamatrix_params.Step.Value + "," +
                        f_datamatrix_params.MediaWidth.Code.ToString() + f_datamatrix_params.MediaWidth.Value + "," +
                        f_datamatrix_params.WorkingMode.Code.ToString() + f_datamatrix_params.WorkingMode.Value + "," +
                        f_datamatrix_params.CopiesToDo.Code.ToString() + f_datamatrix_params.CopiesToDo.Value;
                }
                else if (f_machine_model == GEMINI_MODEL)
                {
                    // Only the cut file field is encoded for this model, with no comma.
                    code = f_datamatrix_params.CutFile.Code.ToString() + f_datamatrix_params.CutFile.Value;
                }
                #endregion
                if (f_FileName != string.Empty)
                {
                    #region Create Bar code
                    BarcodeWriterSvg to_svg = new BarcodeWriterSvg();
                    // Only the exact text "QR CODE" selects a QR code; any other type string
                    // produces a square Data Matrix.
                    if(f_code_type == "QR CODE"){
                        QrCodeEncodingOptions op = new QrCodeEncodingOptions();
                        op.Margin = 0;
                        op.CharacterSet = "UTF-8";
                        op.Width = 300;
                        op.Height = 300;
                        to_svg.Options = op;
                        to_svg.Format = BarcodeFormat.QR_CODE;
                    }
                    else{
                        DatamatrixEncodingOptions op = new DatamatrixEncodingOptions();
                        op.SymbolShape = ZXing.Datamatrix.Encoder.SymbolShapeHint.FORCE_SQUARE;
                        op.Width = 300;
                        op.Height = 300;
                        to_svg.Options = op;
                        to_svg.Format = BarcodeFormat.DATA_MATRIX;
                    }
                    string file = to_svg.Write( code ).Content;
                    #endregion
                    #region Scale image to dpi
                    //leer el valor del codigo svg
                    int pos = file.IndexOf("<svg");
                    string view_box = "viewBox=\"0 0 ";
                    // Reads the symbol size as the first number after "viewBox=\"0 0 " that
                    // follows the svg tag, taken up to the next space; it must parse as an
                    // integer.
                    int size_i = file.IndexOf(view_box, pos) + view_box.Length;
                    int size_n = file.IndexOf(" ", size_i);
                    int size_dots = Convert.ToInt32(file.Substring(size_i, size_n - size_i));
                    //pasar a milimetros
                    double mm = (((size_dots * 25.4) / f_DeviceDpi));
                    //identificar cuantos milimetros y decimas
                    double scale = Math.Round((10 / mm), 3);//la escala para llegar a 10mm
                    // The target scale is rounded to three places before this factor is applied.
                    // Example: 300 dots at 96 dpi give 79.375 mm, 10 / 79.375 rounds to 0.126, and
                    // multiplying by the factor gives 0.099036.
                    scale *= 0.786;
                    //queda mejor si respetamos su proporcion
                    string str_scale = scale.ToString().Replace(',', '.');
                    // Commas become dots so the transform stays valid SVG in cultures that use a
                    // decimal comma. The text is then cut to three decimals, so "0.099036" becomes
                    // "0.099". A string without a dot gives dot_i of -1 and is left unchanged.
                    int dot_i = str_scale.IndexOf('.');
                    if (str_scale.Length - dot_i > 4)
                    {
                        str_scale = str_scale.Remove(dot_i + 4);
                    }
                    #endregion
                    #region Save File .Dmtx
                    //hacer el archivo desde el inicio
                    int final_size = (int)( size_dots * scale ) + 1;
                    // Every rect gets a black fill and the scale transform. final_size uses the
                    // unrounded scale plus one, so 300 dots at 0.099036 give (int)29.71 + 1 = 30.
                    string rect_style = "style=\"fill:#000000;fill-opacity:1;stroke:none\" transform=\"scale(" + str_scale + ")\" ";
                    string rect = "<rect ";
                    file = file.Replace(rect, rect + rect_style);
                    // The desc holds the code type and the command joined by "_", with "&", "<"
                    // and ">" escaped so that the XML stays whole; ReadDatamatrix
                    // splits on the first "_" only, so the type must not contain "_" while the
                    // command may.
                    string header = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\"?>" +
                    "<!-- Created with ZXing.Net (http://zxingnet.codeplex.com/) --><!DOCTYPE svg PUBLIC " +
                    "\"-//W3C//DTD SVG 1.1//EN\" \"http://www.w3.org/Graphics/SVG/1.1/DTD/svg11.dtd\">" +
                    "<svg xmlns:svg=\"http://www.w3.org/2000/svg\" xmlns=\"http://www.w3.org/2000/svg\" " + 
                        "xmlns:xlink=\"http://www.w3.org/1999/xlink\" version=\"1.0\"" +
                        " width=\"" + final_size.ToString() + "\"" +
                        " height=\"" + final_size.ToString() + "\"" +
                        " id=\"svg2\">" +
                    "<defs>" + 
                        "<symbol id=\"dmtx_0001\">" + 
                            "<desc>" + (f_code_type + "_" + code).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;") + "</desc>";
                    // Everything before the first rect, including ZXing's own XML prolog and svg
                    // opening, is replaced by the custom header. The writer's closing svg tag is
                    // kept, so the symbol and defs can be closed just before it and a use element
                    // can draw the symbol at the origin.
                    int rect_i = file.IndexOf(rect);
                    file = file.Remove(0, rect_i);
                    file = file.Insert(0, header);
                    int final_i = file.IndexOf("</svg>");
                    file = file.Insert(final_i, "</symbol></defs>" + 
                        "<use xlink:href=\"#dmtx_0001\" x='0' y='0' style=\"fill:#000000;fill-opacity:1;stroke:none\" />" );
                    //NewLine
                    file = file.Replace(">", ">\r\n");
                    //Escribir archivo
                    using(StreamWriter sw = new StreamWriter(f_FileName)){
                        // The line break added after each ">" puts "\r\n" straight after "<desc>",
                        // which ReadDatamatrix expects. Escaped ">" characters inside the desc are
                        // not affected by it.
                        sw.Write(file);
                        sw.Close();
                    }
                    #endregion

                }
                // Returned whether or not a file was written; the image parses the command again
                // into its own parameters.
                return new ClassDatamatrixImg(f_code_type, code);
            }
            catch (Exception e)
            {
                // Any failure, including file and parse errors, is rethrown as a plain Exception
                // whose message carries the original type name and message.
                throw new Exception("COULD NOT CREATE DATAMATRIX IMAGE: " + e.GetType()?.ToString() + "\r\n" + e.Message);
            }

        }
        /// <summary>
        /// Reads a datamatrix file from a path
        /// </summary>
        public static ClassDatamatrixImg ReadDatamatrix(string f_file_path){
            try{
                #region Read file
                string file;
                using (StreamReader sr = new StreamReader(f_file_path))
                {
                    file = sr.ReadToEnd();
                    sr.Close();
                }


                // Includes the line break the writer inserts after every ">", so header_i lands on
                // the first character of the stored text.
                string pre_header = "<desc>\r\n";
                string post_header = "</desc>";
                int header_i = file.IndexOf(pre_header) + pre_header.Length;
                int header_n = file.IndexOf(post_header);
                // Entities are undone with "&amp;" last, so the written text "&amp;lt;" turns back
                // into the literal "&lt;" rather than "<".
                string headerparam_full = file.Substring(header_i, header_n - header_i).Replace("&lt;", "<").Replace("&gt;", ">").Replace("&amp;", "&");
                // Splits on the first underscore only, so "DATAMATRIX_F12_a" gives type DATAMATRIX
                // and command "F12_a". Text without an underscore is treated as all command, with
                // the default type.
                string[] headerparam = headerparam_full.Split(new char[] { '_' }, 2);

                string type = string.Empty;
                string code = string.Empty;
                if (headerparam.Length > 1)
                {
                    type = headerparam[0];
                    code = headerparam[1];
                }
                else
                {
                    type = "DATAMATRIX";
                    code = headerparam[0];
                }
                #endregion
                #region Check empty
                if (code.Length > 0)
                {
                    return new ClassDatamatrixImg(type, code);
                }
                // This exception is caught by the general handler below, so callers see it wrapped
                // as a read failure.
                throw new Exception("Empty code");
                
                #endregion
            }
            catch (ArgumentOutOfRangeException)
            {
                // Substring bounds errors, such as a closing desc tag found before the opening
                // one, are reported as an empty code.
                throw new Exception("Empty code");
            }
            catch (Exception e)
            {
                throw new Exception("DATAMATRIX READ FAILED: " + e.GetType()?.ToString() + "\r\n\r\n" + e.Message);
            }
        }

    }

}
