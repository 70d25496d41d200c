using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;
using PdfSharp.Pdf;

namespace PdfBatchEditor.Tests;

/// <summary>
/// Signing, form fill, PDF/A and the pipeline's stamp steps through the app's services, in the trial
/// state (trial watermark on), reading the output with pdfsig, pdftotext, PdfPig and ZXing.
/// </summary>
public class SdkStampTests
{
    const string Trial = LicenseGuard.WatermarkText;
    readonly MessageService _messages = new();

    static string Text(string pdf, int page) => TestPdfs.Run("pdftotext", "-raw", "-f", $"{page}", "-l", $"{page}", pdf, "-").Output.Replace("\n", "");

    static string MakePfx(string dir)
    {
        using var key = RSA.Create(2048);
        using var cert = new CertificateRequest("CN=Test Signer, O=Batch Tests", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
        var path = Path.Combine(dir, "signer.pfx");
        File.WriteAllBytes(path, cert.Export(X509ContentType.Pfx, "secret"));
        return path;
    }

    /// <summary>A page with a text field shown in two widgets, a checkbox (export "Approved"), a combo box and a signature field.</summary>
    static string MakeForm(string path)
    {
        var doc = new PdfDocument();
        var page = doc.AddPage();
        var annots = new PdfArray(doc);
        var fields = new PdfArray(doc);
        PdfDictionary Widget(double y, double h, string? ft, string? name, bool field = true)
        {
            var d = new PdfDictionary(doc);
            d.Elements.SetName("/Type", "/Annot");
            d.Elements.SetName("/Subtype", "/Widget");
            d.Elements["/Rect"] = new PdfRectangle(new PdfSharp.Drawing.XRect(72, y, 200, h));
            if (ft != null) d.Elements.SetName("/FT", ft);
            if (name != null) d.Elements.SetString("/T", name);
            doc.Internals.AddObject(d);
            annots.Elements.Add(d.Reference!);
            if (field) fields.Elements.Add(d.Reference!);
            return d;
        }
        var name = new PdfDictionary(doc);
        name.Elements.SetName("/FT", "/Tx");
        name.Elements.SetString("/T", "name");
        doc.Internals.AddObject(name);
        fields.Elements.Add(name.Reference!);
        var kids = new PdfArray(doc);
        name.Elements["/Kids"] = kids;
        foreach (var y in new[] { 700.0, 650.0 })
        {
            var w = Widget(y, 20, null, null, false);
            w.Elements["/Parent"] = name.Reference;
            kids.Elements.Add(w.Reference!);
        }
        var box = Widget(600, 14, "/Btn", "agree");
        var states = new PdfDictionary(doc);
        foreach (var (state, ops) in new[] { ("/Approved", "0 0 14 14 re f"), ("/Off", "") })
        {
            var s = new PdfDictionary(doc);
            s.CreateStream(System.Text.Encoding.ASCII.GetBytes(ops));
            s.Elements["/BBox"] = new PdfRectangle(new PdfSharp.Drawing.XRect(0, 0, 14, 14));
            doc.Internals.AddObject(s);
            states.Elements[state] = s.Reference;
        }
        box.Elements["/AP"] = new PdfDictionary(doc) { Elements = { ["/N"] = states } };
        box.Elements.SetName("/AS", "/Off");
        var combo = Widget(550, 20, "/Ch", "color");
        combo.Elements.SetInteger("/Ff", 1 << 17);
        combo.Elements["/Opt"] = new PdfArray(doc, new PdfString("Red"), new PdfString("Blue"));
        Widget(450, 60, "/Sig", "sig");
        page.Elements["/Annots"] = annots;
        doc.Internals.Catalog.Elements["/AcroForm"] = new PdfDictionary(doc) { Elements = { ["/Fields"] = fields } };
        doc.Save(path);
        return path;
    }

    [Fact]
    public async Task Sign_job_adds_a_signature_pdfsig_lists_with_the_certificate_subject()
    {
        var dir = TestPdfs.Dir();
        var pfx = MakePfx(dir);
        var source = TestPdfs.Create(Path.Combine(dir, "contract.pdf"), "Contract text");
        var service = new SignService(_messages);

        var info = service.LoadCertificate(pfx, "secret");
        var result = await service.SignAsync(TestPdfs.Items(source), pfx, "secret", SignatureType.Visible, "Approved", "Berlin",
            OutputMode.AddSuffix, "_signed", "", false, true, Trial, new Progress<SignProgress>(), default);

        var output = Path.Combine(dir, "contract_signed.pdf");
        Assert.Equal("CN=Test Signer, O=Batch Tests", info!.Subject);
        Assert.Equal((1, 0), (result.FilesProcessed, result.FilesFailed));
        var sig = TestPdfs.Run("pdfsig", output).Output;
        Assert.Contains("CN=Test Signer,O=Batch Tests", sig);
        Assert.Contains("Signature is Valid", sig);
        Assert.Contains("Contract text", Text(output, 1));
        Assert.Contains(Trial.Replace(" ", ""), Text(output, 1).Replace(" ", ""));
    }

    [Fact]
    public async Task Sign_with_a_wrong_password_reports_the_certificate_and_fails_the_file()
    {
        var dir = TestPdfs.Dir();
        var pfx = MakePfx(dir);
        var source = TestPdfs.Create(Path.Combine(dir, "a.pdf"), "A");
        var service = new SignService(_messages);

        Assert.Null(service.LoadCertificate(pfx, "wrong"));
        var result = await service.SignAsync(TestPdfs.Items(source), pfx, "wrong", SignatureType.Invisible, "", "",
            OutputMode.AddSuffix, "_signed", "", false, true, Trial, new Progress<SignProgress>(), default);

        Assert.Equal((0, 1), (result.FilesProcessed, result.FilesFailed));
        Assert.Equal(2, _messages.GetMessageCounts().ErrorCount);
        Assert.False(File.Exists(Path.Combine(dir, "a_signed.pdf")));
    }

    [Fact]
    public async Task Form_fill_job_lists_types_fills_values_and_a_signature_image_and_flattens()
    {
        var dir = TestPdfs.Dir();
        var form = MakeForm(Path.Combine(dir, "form.pdf"));
        var image = Path.Combine(dir, "sig");
        TestPdfs.Run("pdftoppm", "-png", "-r", "10", "-singlefile", TestPdfs.Create(Path.Combine(dir, "ink.pdf"), "Ink"), image);
        var service = new FormFillService(_messages);

        var (fields, error) = await service.GetFieldsAsync(form, false, default);
        Assert.Null(error);
        Assert.Equal(["name:Text", "agree:CheckBox", "color:ComboBox", "sig:Signature"], fields.Select(f => $"{f.Name}:{f.FieldType}"));
        Assert.True(fields[0].HasDuplicateWidgets);
        Assert.Equal("Approved", fields[1].CheckedValue);
        Assert.True(fields[2].IsDropDown);
        fields[0].Value = "Jane Doe";
        fields[1].Value = "Yes";
        fields[2].Value = "Blue";
        fields[3].Value = image + ".png";

        var kept = await service.FillSingleAsync(TestPdfs.Items(form), fields, false, false, Seltevan.PdfEditor.PdfFormFieldAlignment.Left,
            OutputMode.AddSuffix, "_filled", "", false, true, Trial, new Progress<FormProgress>(), default);
        var flat = await service.FillSingleAsync(TestPdfs.Items(form), fields, true, false, Seltevan.PdfEditor.PdfFormFieldAlignment.Left,
            OutputMode.SaveToFolder, "", Path.Combine(dir, "flat"), false, true, Trial, new Progress<FormProgress>(), default);

        Assert.Equal((1, 4, 1, 4), (kept.FilesProcessed, kept.FieldsFilled, flat.FilesProcessed, flat.FieldsFilled));
        var filled = Path.Combine(dir, "form_filled.pdf");
        var (read, _) = await service.GetFieldsAsync(filled, false, default);
        Assert.Equal(["Jane Doe", "Approved", "Blue", ""], read.Select(f => f.CurrentValue));
        using (var pdf = UglyToad.PdfPig.PdfDocument.Open(filled))
            Assert.Single(pdf.GetPage(1).GetImages());
        var flattened = Path.Combine(dir, "flat", "form.pdf");
        Assert.Empty((await service.GetFieldsAsync(flattened, false, default)).Fields);
        var text = Text(flattened, 1);
        Assert.Contains("Jane DoeJane Doe", text);
        Assert.Contains("Blue", text);
        Assert.Contains(Trial.Replace(" ", ""), text.Replace(" ", ""));
    }

    [Fact]
    public async Task Split_duplicate_widgets_gives_each_widget_its_own_value()
    {
        var dir = TestPdfs.Dir();
        var form = MakeForm(Path.Combine(dir, "form.pdf"));
        var service = new FormFillService(_messages);

        var (fields, _) = await service.GetFieldsAsync(form, true, default);
        Assert.Equal(["name#1", "name#2"], fields.Take(2).Select(f => f.Name));
        fields[0].Value = "First";
        fields[1].Value = "Second";
        await service.FillSingleAsync(TestPdfs.Items(form), fields, true, true, Seltevan.PdfEditor.PdfFormFieldAlignment.Right,
            OutputMode.AddSuffix, "_split", "", false, false, "", new Progress<FormProgress>(), default);

        var (read, _) = await service.GetFieldsAsync(Path.Combine(dir, "form_split.pdf"), false, default);
        Assert.Equal(["First", "Second"], read.Where(f => f.Name.StartsWith("name#")).Select(f => f.CurrentValue));
    }

    [Fact]
    public async Task PdfA_job_writes_the_identification_and_validation_reports_real_findings()
    {
        var dir = TestPdfs.Dir();
        var helvetica = TestPdfs.Create(Path.Combine(dir, "helvetica.pdf"), "Archive me");
        var blank = Path.Combine(dir, "blank.pdf");
        var embedded = Path.Combine(dir, "embedded.pdf");
        using (var doc = new PdfDocument())
        {
            doc.AddPage();
            doc.Save(blank);
        }
        await Seltevan.PdfEditor.PdfWatermark.AddTextAsync(blank, embedded, "Embedded font", new() { Opacity = 1 }, default);
        var service = new PdfAService(_messages);
        var outDir = Path.Combine(dir, "out");

        var before = await service.ValidateAsync(TestPdfs.Items(helvetica), PdfALevel.PdfA2b, new Progress<PdfAProgress>(), default);
        var converted = await service.ConvertAsync(TestPdfs.Items(helvetica, embedded), PdfALevel.PdfA2b, OutputMode.SaveToFolder, null, outDir, false,
            new Progress<PdfAProgress>(), default);
        var after = await service.ValidateAsync(TestPdfs.Items(Path.Combine(outDir, "helvetica.pdf"), Path.Combine(outDir, "embedded.pdf")),
            PdfALevel.PdfA2b, new Progress<PdfAProgress>(), default);
        var as1b = await service.ValidateAsync(TestPdfs.Items(Path.Combine(outDir, "embedded.pdf")), PdfALevel.PdfA1b, new Progress<PdfAProgress>(), default);

        Assert.Equal(["XMP", "OUTPUTINTENT", "FONTS"], before.FileResults[0].Issues.Select(i => i.Code));
        Assert.Equal(2, converted.PassCount);
        using (var pdf = UglyToad.PdfPig.PdfDocument.Open(Path.Combine(outDir, "helvetica.pdf")))
        {
            Assert.True(pdf.TryGetXmpMetadata(out var xmp));
            var xml = xmp.GetXDocument().ToString();
            Assert.Contains("<pdfaid:part>2</pdfaid:part>", xml);
            Assert.Contains("<pdfaid:conformance>B</pdfaid:conformance>", xml);
            DateTimeOffset XmpDate(string name) => DateTimeOffset.Parse(System.Text.RegularExpressions.Regex.Match(xml, $"<xmp:{name}>(.*?)<").Groups[1].Value);
            Assert.Equal(pdf.Information.GetCreatedDateTimeOffset(), XmpDate("CreateDate"));
            Assert.Equal(pdf.Information.GetModifiedDateTimeOffset(), XmpDate("ModifyDate"));
        }
        Assert.Equal(["Fail", "Pass"], after.FileResults.Select(r => r.Status));
        Assert.Equal(["FONTS"], after.FileResults[0].Issues.Select(i => i.Code));
        Assert.Equal(["PDFAID", "TRANSPARENCY"], as1b.FileResults[0].Issues.Select(i => i.Code));
    }

    [Fact]
    public async Task Pipeline_keeps_pdfa_and_stamps_numbered_across_files_under_a_valid_signature()
    {
        var dir = TestPdfs.Dir();
        var pfx = MakePfx(dir);
        var a = TestPdfs.Create(Path.Combine(dir, "a.pdf"), "A one", "A two");
        var b = TestPdfs.Create(Path.Combine(dir, "b.pdf"), "B one");
        var outDir = Path.Combine(dir, "out");
        var service = new PipelineService(_messages, new FindReplaceService(_messages), new MergeService(_messages),
            new RedactService(_messages), new ImpositionService(_messages));

        var result = await service.ExecuteAsync(TestPdfs.Items(a, b),
            [PipelineStepType.PdfA, PipelineStepType.Watermark, PipelineStepType.Bates, PipelineStepType.QrCodes, PipelineStepType.Sign],
            [], [], null, null, new PipelinePdfAConfig(),
            new PipelineSignConfig { CertificatePath = pfx, CertificatePassword = "secret", SignatureType = SignatureType.Invisible },
            null, null, new PipelineBatesConfig { Prefix = "ABC", Digits = 4, Position = BatesPosition.TopLeft, AllowSignedInput = true },
            null, new PipelineWatermarkConfig { Text = "DRAFT", Placement = WatermarkPlacement.Top, PageRange = "2" }, null, null,
            OutputMode.SaveToFolder, "", outDir, false, true, Trial, new Progress<PipelineProgress>(), default,
            new QrCodeSettings { Content = "{FileNameNoExt}-{Page}/{PageCount}", SizePoints = 90 });

        Assert.Equal((2, 0, 10), (result.FilesProcessed, result.FilesFailed, result.StepsExecuted));
        var outA = Path.Combine(outDir, "a.pdf");
        var outB = Path.Combine(outDir, "b.pdf");
        Assert.Contains("ABC0001", Text(outA, 1));
        Assert.DoesNotContain("DRAFT", Text(outA, 1));
        Assert.Contains("ABC0002", Text(outA, 2));
        Assert.Contains("DRAFT", Text(outA, 2));
        Assert.Contains("ABC0003", Text(outB, 1));
        Assert.Equal("a-2/2", TestPdfs.DecodeQr(outA, 2));
        Assert.Equal("b-1/1", TestPdfs.DecodeQr(outB, 1));
        using (var pdf = UglyToad.PdfPig.PdfDocument.Open(outB))
            Assert.True(pdf.TryGetXmpMetadata(out var xmp) && xmp.GetXDocument().ToString().Contains("<pdfaid:part>2</pdfaid:part>"));
        Assert.Contains(Trial.Replace(" ", ""), Text(outB, 1).Replace(" ", ""));
        Assert.Contains("CN=Test Signer,O=Batch Tests", TestPdfs.Run("pdfsig", outB).Output);
        Assert.Contains("Signature is Valid", TestPdfs.Run("pdfsig", outB).Output);
    }
}
