/*
 * Checks the signing commands the server pushes to the connected program. Sign pushes billSigning
 * and returns the newest signBillToken request, whose fields carry the signed PDF and XML as
 * base64. AssertXmlSigned decodes an XML file and finds the XML-DSig signature under
 * HDon/DSCKS/NBan by its Id. It verifies that signature against the token's certificate and checks
 * that its Reason repeats the Id. Refusals arrive as "hub billSigningFailure" calls whose third
 * argument is the message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Newtonsoft.Json.Linq;
using SellerSign;
using SellerSign.Properties;
using Xunit;

namespace Tests
{
    public class SigningTests
    {
        static JToken Sign(Stand stand, string invoiceid)
        {
            // The helper waits for at least one upload and returns the last one, so a later call
            // returns that call's own upload.
            stand.Server.Push("billSigning", invoiceid);
            return stand.WaitForCall("FrmSoInvHeader/signBillToken").Last();
        }

        static void AssertXmlSigned(string base64, string reason)
        {
            // PreserveWhitespace keeps the text exactly as it was signed. Reformatting the
            // whitespace would change the digest and make CheckSignature fail.
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(base64)));
            // Matching by local-name ignores the namespace prefix. The Id names the purpose:
            // Publish, Cancel or Paper.
            XmlElement signature = (XmlElement)doc.SelectSingleNode("/HDon/DSCKS/NBan/*[local-name()='Signature'][@Id='" + reason + "']");
            SignedXml signed = new SignedXml(doc);
            signed.LoadXml(signature);
            // With verifySignatureOnly set to true, only the signature is checked against the
            // certificate's key, and no chain is built.
            Assert.True(signed.CheckSignature(Stand.Token, true));
            Assert.Equal(reason, signature.SelectSingleNode(".//*[local-name()='Reason']").InnerText);
        }

        [Fact]
        public void SignsTheInvoicePdfAtTheTemplatePositionAndItsXml()
        {
            using (Stand stand = Stand.Connected())
            {
                JToken signed = Sign(stand, "HD001");

                // "C" is the status that LogsTheSigningCompleteNotice shows being logged as
                // signed. printCode is the template passed to proceedBill.
                Assert.Equal("C", (string)signed["einvstatus"]);
                Assert.Equal("01GTKT0/001", (string)stand.Server.CallsTo("FrmSoInvHeader/proceedBill")[0]["printCode"]);
                // The program keeps the signed PDF in the Stand's Signed folder under the invoice
                // id, and its bytes must equal the uploaded pdfFile.
                string pdf = Path.Combine(stand.Signed, "HD001-signbilltoken.pdf");
                Assert.Equal(Convert.FromBase64String((string)signed["pdfFile"]), File.ReadAllBytes(pdf));
                // The raw PDF contains the signature rectangle taken from the template position.
                Assert.Contains("/Rect[300 80 600 150]", Encoding.ASCII.GetString(File.ReadAllBytes(pdf)));
                // pdfsig, from the Poppler tools, validates the PDF signature and must be on the
                // PATH.
                Process pdfsig = Process.Start(new ProcessStartInfo("pdfsig", pdf) { RedirectStandardOutput = true, UseShellExecute = false });
                string report = pdfsig.StandardOutput.ReadToEnd();
                Assert.Contains("Signature is Valid.", report);
                Assert.Contains("Signer Certificate Common Name: Cong ty TNHH Mau", report);
                AssertXmlSigned((string)signed["xmlFile"], "Publish");
            }
        }

        [Fact]
        public void ReportsWhatStopsSigning()
        {
            using (Stand stand = Stand.Connected())
            {
                stand.Server.Push("billSigning", "HD003");
                // HD003 fails because its print template is not set up. A failure's arguments are
                // the id, false and the message.
                Assert.Equal("[\"HD003\",false,\"Mẫu in chưa được cài đặt\"]", stand.WaitForCall("hub billSigningFailure")[0].ToString(Newtonsoft.Json.Formatting.None));
                // HD001 is signed once and then pushed again. The second push is refused with the
                // already-signed message, and no second upload is made.
                Sign(stand, "HD001");
                stand.Server.Push("billSigning", "HD001");
                Assert.Equal("Hóa đơn đã được ký số", (string)stand.WaitForCall("hub billSigningFailure", 2)[1][2]);
                Assert.Single(stand.Server.CallsTo("FrmSoInvHeader/signBillToken"));

                // With SignMethod "N", all three commands for HD002 fail with the cannot-connect
                // message. Skip(2) drops the two earlier failures.
                Settings.Default.SignMethod = "N";
                foreach (string call in new[] { "billSigning", "billCanceling", "billPapering" }) stand.Server.Push(call, "HD002");
                Assert.All(stand.WaitForCall("hub billSigningFailure", 5).Skip(2), f => Assert.Equal("Không thể kết nối đến chữ ký số", (string)f[2]));
            }
        }

        [Fact]
        public void CancelsASignedInvoiceBySigningItsXmlAgain()
        {
            using (Stand stand = Stand.Connected())
            {
                // Cancelling a signed invoice calls reCpt and view once each. It then uploads XML
                // that holds both the Publish and the Cancel signature.
                Sign(stand, "HD001");
                stand.Server.Push("billCanceling", "HD001");
                JToken converted = stand.WaitForCall("FrmSoInvHeader/convertBillToken")[0];

                Assert.Single(stand.Server.CallsTo("FrmSoInvHeader/reCpt"));
                Assert.Single(stand.Server.CallsTo("frmsoinvheader/view"));
                AssertXmlSigned((string)converted["xmlFile"], "Publish");
                AssertXmlSigned((string)converted["xmlFile"], "Cancel");
            }
        }

        [Fact]
        public void ConvertsAnInvoiceToPaper()
        {
            using (Stand stand = Stand.Connected())
            {
                stand.Server.Push("billPapering", "HD002");
                // Paper conversion of HD002 needs no earlier signing and adds a signature with Id
                // Paper.
                AssertXmlSigned((string)stand.WaitForCall("FrmSoInvHeader/convertBillToken")[0]["xmlFile"], "Paper");
            }
        }

        [Fact]
        public void LogsTheSigningCompleteNotice()
        {
            using (Stand stand = Stand.Connected())
            {
                // The arguments are the id, serial, template, number and status. Status C is
                // logged as signed and A as converted.
                stand.Server.Push("billSigningComplete", "HD008", "AA/26E", "01GTKT0/001", "0000008", "C");
                stand.Server.Push("billSigningComplete", "HD009", "AA/26E", "01GTKT0/001", "0000009", "A");
                // Waiting only for the second notice's line assumes the notices are logged in
                // order.
                Ui.WaitFor(() => stand.Log.Contains("HD009 converted"));
                Assert.Contains("HD008 signed", stand.Log);
            }
        }

        [Fact]
        public void SignsAnXmlFileByHand()
        {
            using (Stand stand = new Stand())
            {
                string input = Path.Combine(stand.Signed, "hand.xml"), output = Path.Combine(stand.Signed, "hand-signed.xml");
                // A minimal invoice whose empty NBan element receives the signature.
                File.WriteAllText(input, "<HDon><DLHDon Id=\"data\"><SHDon>1</SHDon></DLHDon><DSCKS><NBan /></DSCKS></HDon>");
                // Puts the path into the file dialog's empty combo box and clicks the button whose
                // text starts the dialog title, such as Open, or Save for Save As.
                Action<Form, string> choose = (dialog, file) =>
                {
                    dialog.Controls.OfType<ComboBox>().Single(c => c.Text == "").Text = file;
                    dialog.Controls.OfType<Button>().Single(b => dialog.Text.StartsWith(b.Text)).PerformClick();
                };
                Ui.OnDialog(f => f.Text == "Open", f => choose(f, input));
                // The certificate picker is accepted with whatever is selected by default.
                Ui.OnDialog(f => f.Text == "Chọn chứng chỉ", f => ((Button)f.AcceptButton).PerformClick());
                Ui.OnDialog(f => f.Text == "Save As", f => choose(f, output));
                using (FormMain form = new FormMain())
                    Ui.Call(form, "toolStripButton1_Click", null, EventArgs.Empty);

                AssertXmlSigned(Convert.ToBase64String(File.ReadAllBytes(output)), "Publish");
            }
        }
    }
}
