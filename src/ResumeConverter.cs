/*
 * Turns résumé PDF bytes into plain text and a LaTeX source string. Convert reads each page's text
 * with PdfPig and falls back to Windows rendering and OCR for pages with little extractable text.
 * The joined text goes to Source, which normalizes lines, recognizes heading lines and routes each
 * line by its current section. Experience groups the buffered experience and project lines into
 * subheadings with item lists. Escape protects every piece of résumé text written into LaTeX, and
 * each size limit throws InvalidDataException.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using UglyToad.PdfPig;


namespace Evrovia.Windows;

internal static class ResumeConverter
{
    internal static async Task<(string Text, string Tex)> Convert(byte[] data)
    {
        using var document = PdfDocument.Open(data);
        if (document.NumberOfPages > 100) throw new InvalidDataException("Résumé PDF is too long.");
        var parts = new List<string>();
        // The Windows PDF copy is built at most once, on the first page that needs OCR, and the
        // render stream holding its bytes stays open for the whole loop.
        global::Windows.Data.Pdf.PdfDocument? renderDocument = null;
        using var render = new global::Windows.Storage.Streams.InMemoryRandomAccessStream();
        foreach (var page in document.GetPages())
        {
            var text = UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor.ContentOrderTextExtractor.GetText(page);
            // A page with fewer than 40 letters or digits in its extracted text is treated as a
            // scan and replaced by OCR output.
            if (text.Count(char.IsLetterOrDigit) < 40)
            {
                if (renderDocument is null)
                {
                    using (var writer = new global::Windows.Storage.Streams.DataWriter(render.GetOutputStreamAt(0)))
                    {
                        writer.WriteBytes(data);
                        await writer.StoreAsync();
                    }
                    // The stream position sits at the end after writing, so it is rewound before
                    // the loader reads it.
                    render.Seek(0);
                    renderDocument = await global::Windows.Data.Pdf.PdfDocument.LoadFromStreamAsync(render);
                }
                using global::Windows.Data.Pdf.PdfPage renderedPage = renderDocument.GetPage((uint)(page.Number - 1));
                using var image = new global::Windows.Storage.Streams.InMemoryRandomAccessStream();
                // This aims for a longest side of 2200 pixels, with the scale capped at 2.5; a
                // 612x792 page gives 2200/792≈2.78, capped to 2.5, which renders at 1530x1980.
                double scale=Math.Min(2.5,2200.0/Math.Max(renderedPage.Size.Width,renderedPage.Size.Height));
                await renderedPage.RenderToStreamAsync(image,new global::Windows.Data.Pdf.PdfPageRenderOptions{DestinationWidth=(uint)(renderedPage.Size.Width*scale),DestinationHeight=(uint)(renderedPage.Size.Height*scale)});
                image.Seek(0);var decoder=await global::Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(image);
                using var bitmap=await decoder.GetSoftwareBitmapAsync(global::Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,global::Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);
                // A null engine means no OCR language is available for the user profile, so the
                // conversion fails with guidance instead of returning empty text.
                var result=await (global::Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages() ?? throw new InvalidDataException("Install an OCR language in Windows Settings to read scanned résumés.")).RecognizeAsync(bitmap);
                text=string.Join("\n",result.Lines.Select(line=>line.Text));
            }
            parts.Add(text);
        }
        var plain=string.Join("\n",parts);
        // Both empty OCR results and more than 100,000 characters reject the file.
        if(string.IsNullOrWhiteSpace(plain)||plain.Length>100_000)throw new InvalidDataException("Could not recover readable text. Try a clearer scan or an unlocked PDF.");
        // The page count goes after \end{document} as a LaTeX comment line, so it does not appear
        // in the typeset output.
        var tex=Source(plain)+$"% evrovia-base-pages: {document.NumberOfPages}\n";
        // The limit counts UTF-8 bytes, not characters, so accented text uses it up faster.
        if (Encoding.UTF8.GetByteCount(tex) > 200_000) throw new InvalidDataException("The converted résumé is too large. Choose a shorter PDF.");
        return (plain, tex);
    }
    /// <summary>
    /// Backslash, tilde and caret become text commands because a plain backslash escape would not
    /// print them; "R&amp;D 50%" becomes "R\&amp;D 50\%".
    /// </summary>
    internal static string Escape(string text)=>string.Concat(text.Select(c=>c is '\\'?@"\textbackslash{}":c is '&'?@"\&":c is '%'?@"\%":c is '$'?@"\$":c is '#'?@"\#":c is '_'?@"\_":c is '{'?@"\{":c is '}'?@"\}":c is '~'?@"\textasciitilde{}":c is '^'?@"\textasciicircum{}":c.ToString()));
    internal static string Source(string text)
    {var lines=Regex.Split(text,@"\r?\n").Select(l=>Regex.Replace(l,@"\s+"," ").Trim()).Where(l=>l.Length>0).ToArray();
    var output=new List<string>{@"\documentclass[10pt,letterpaper]{article}",@"\usepackage[margin=0.65in]{geometry}",@"\usepackage{enumitem}",@"\usepackage[hidelinks]{hyperref}",@"\usepackage{xcolor}",@"\usepackage{titlesec}",@"\definecolor{dinsrnavy}{HTML}{0A1020}",@"\titleformat{\section}{\large\bfseries\color{dinsrnavy}}{}{0pt}{}",@"\titlespacing*{\section}{0pt}{8pt}{3pt}",@"\setlist[itemize]{leftmargin=14pt,itemsep=1pt,topsep=2pt,parsep=0pt}",@"\setlength{\emergencystretch}{3em}",@"\clubpenalty=10000",@"\widowpenalty=10000",@"\setlength{\parindent}{0pt}",@"\pagestyle{empty}",@"\newcommand{\resumeSubheading}[4]{#1}",@"\newcommand{\resumeItem}[1]{\item #1}",@"\newcommand{\resumeItemListEnd}{\end{itemize}}",@"\begin{document}",@"{\LARGE\bfseries "+Escape(lines.FirstOrDefault()??"")+@"}\\"};
    // Lookups ignore case, and a trailing colon is trimmed before matching, so "SKILLS:" maps to
    // "Technical Skills".
    var names=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){["summary"]="Professional Summary",["professional summary"]="Professional Summary",["experience"]="Experience",["work experience"]="Experience",["professional experience"]="Experience",["education"]="Education",["skills"]="Technical Skills",["technical skills"]="Technical Skills",["employment history"]="Experience",["career history"]="Experience",["work history"]="Experience",["relevant experience"]="Experience",["professional background"]="Experience",["internships"]="Experience",["research experience"]="Experience",["technical expertise"]="Technical Skills",["core competencies"]="Technical Skills",["competencies"]="Technical Skills",["key skills"]="Technical Skills",["skill set"]="Technical Skills",["academic projects"]="Projects",["personal projects"]="Projects",["selected projects"]="Projects",["projects"]="Projects",["certifications"]="Certifications",["awards"]="Awards",["publications"]="Publications"};
    string current="";var experienceLines=new List<string>();
    void FlushExperience(){output.AddRange(Experience(experienceLines));experienceLines.Clear();}
    // Headings are honored only if some line maps to Experience or Projects; otherwise every later
    // line lands under "Resume Content" and goes through Experience.
    bool hasKnownSection=lines.Any(line=>names.TryGetValue(line.TrimEnd(':'),out var section)&&(section=="Experience"||section=="Projects"));
    if(!hasKnownSection){current="Resume Content";output.Add(@"\section{Resume Content}");}
    foreach (var line in lines.Skip(1))
    {
        // Buffered experience lines are flushed before the new section heading so they stay under
        // their own section.
        if(hasKnownSection&&names.TryGetValue(line.TrimEnd(':'),out var mapped)){FlushExperience();current=mapped;output.Add($@"\section{{{mapped}}}");continue;}
        // The marker pattern strips bullet glyphs, dashes, asterisks and numbering such as "3." or
        // "2)".
        var item=Regex.Replace(line,@"^(?:[•●▪◦‣⁃∙\uF0B7\-*]|\d+[.)])\s*","");
        // These lines are kept with their markers because Experience uses the markers to find
        // bullets.
        if(current=="Experience"||current=="Projects"||current=="Resume Content")experienceLines.Add(line);
        else if(current=="Technical Skills"){var parts=item.Split(':',2);var label=parts.Length==2?parts[0]:"Skills";var value=parts.Length==2?parts[1]:item;if(parts.Length==1&&output.Count>0&&output[^1].StartsWith(@"\textbf{")){output[^1]=output[^1][..^2]+" "+Escape(value)+@"\\";}else output.Add($@"\textbf{{{Escape(label)}:}} {Escape(value)}\\");}
        else if(current=="Professional Summary")output.Add(Escape(item));
        else output.Add(Escape(item)+@"\\");
    }
    // Flushes the last section's buffered lines before closing the document.
    FlushExperience();output.Add(@"\end{document}");return string.Join("\n",output)+"\n";
    }
    static List<string>Experience(List<string>lines)
    {
        if(lines.Count==0)return new();
        // Whether any line carries a marker decides how unmarked lines that are not headers get
        // grouped.
        bool hasBullets=lines.Any(line=>Regex.IsMatch(line,@"^(?:[•●▪◦‣⁃∙\uF0B7\-*]|\d+[.)])\s*"));
        List<string> result=new(),headers=new(),bullets=new();
        // A group is written only once it has bullets; headers without bullets carry over and
        // stack onto the next group's subheading.
        void Flush(){if(bullets.Count==0)return;result.Add(@"\resumeSubheading{"+string.Join(@"\\",headers.Select(Escape))+@"}{}{}{}");result.Add(@"\begin{itemize}");result.AddRange(bullets.Select(n=>@"  \resumeItem{"+Escape(n)+"}"));result.Add(@"\resumeItemListEnd");headers.Clear();bullets.Clear();}
        for(int index=0;index<lines.Count;index++)
        {
            var line=lines[index];
            if(Regex.IsMatch(line,@"^(?:[•●▪◦‣⁃∙\uF0B7\-*]|\d+[.)])\s*"))bullets.Add(Regex.Replace(line,@"^(?:[•●▪◦‣⁃∙\uF0B7\-*]|\d+[.)])\s*",""));
            else{
                // "Software Engineer | Acme | 2020" counts as a header through its year and pipe,
                // and a role word counts when one of the next two unbulleted lines holds a year.
                bool date=Regex.IsMatch(line,@"\b(?:19|20)\d{2}\b");bool role=Regex.IsMatch(line,@"\b(engineer|developer|analyst|manager|intern|consultant|designer|specialist|assistant|director|researcher)\b",RegexOptions.IgnoreCase);bool nextMetadata=lines.Skip(index+1).Take(2).Any(value=>!Regex.IsMatch(value,@"^(?:[•●▪◦‣⁃∙\uF0B7\-*]|\d+[.)])\s*")&&Regex.IsMatch(value,@"\b(?:19|20)\d{2}\b"));
                bool header=line.Length<180&&((date&&(line.Contains('|')||role||line.Length<65))||(role&&nextMetadata)||(line.Contains('|')&&line.Length<120&&!line.EndsWith('.')));
                // An unmarked line that is not a header and comes before any bullet becomes
                // another header line if the list has markers, and the first bullet otherwise.
                if(header){Flush();headers.Add(line);}else if(bullets.Count>0)
                {
                    // Without markers, a line starts a new item only after one ending in a period;
                    // otherwise it is treated as wrapped text and joined.
                    if(!hasBullets&&bullets[^1].EndsWith('.'))bullets.Add(line);else bullets[^1]+=" "+line;
                } else if(hasBullets)headers.Add(line);else bullets.Add(line);
            }
        }
        // Headers left with no bullets are emitted as plain broken lines.
        Flush();if(headers.Count>0)result.Add(string.Join(@"\\",headers.Select(Escape))+@"\\");return result;
    }
}
