// Stand-in for the tax organisation's SDK: only what RENNOTIA.Valtelix.Tax calls.
namespace TaxCollectData.Library.Dto.Content;

/// <summary>
/// One packet to send: an invoice, the uid that its answer carries back, and the memory id.
/// </summary>
public class InvoiceDtoWrapper
{
    public InvoiceDto Invoice { get; set; }
    public string Uid { get; set; }
    public string FiscalId { get; set; }
}

public class InvoiceDto
{
    public InvoiceHeaderDto Header { get; set; }
    public List<InvoiceBodyDto> Body { get; set; }
    public List<PaymentDto> Payments { get; set; }
}

public class InvoiceHeaderDto
{
    public string Bbc { get; set; }
    public string Bid { get; set; }
    public string Billid { get; set; }
    public string Bpn { get; set; }
    public decimal Cap { get; set; }
    public string Bpc { get; set; }
    public string Crn { get; set; }
    public int Ft { get; set; }
    public long Indati2m { get; set; }
    public long Indatim { get; set; }
    public string Inno { get; set; }
    public int Inp { get; set; }
    public decimal Insp { get; set; }
    public int Inty { get; set; }
    public string Irtaxid { get; set; }
    public string Sbc { get; set; }
    public string Scc { get; set; }
    public string Scln { get; set; }
    public int Setm { get; set; }
    public decimal Tadis { get; set; }
    public decimal Tax17 { get; set; }
    public string Taxid { get; set; }
    public decimal Tbill { get; set; }
    public decimal Tdis { get; set; }
    public string Tinb { get; set; }
    public string Tins { get; set; }
    public int Tob { get; set; }
    public decimal Todam { get; set; }
    public decimal Tprdis { get; set; }
    public decimal Tvam { get; set; }
    public decimal Tvop { get; set; }
    public int? Ins { get; set; }
}

public class InvoiceBodyDto
{
    public decimal Adis { get; set; }
    public decimal Am { get; set; }
    public decimal Bros { get; set; }
    public string Bsrn { get; set; }
    public decimal Cfee { get; set; }
    public decimal Consfee { get; set; }
    public decimal Cop { get; set; }
    public string Cut { get; set; }
    public decimal Dis { get; set; }
    public decimal Exr { get; set; }
    public decimal Fee { get; set; }
    public string Mu { get; set; }
    public decimal Odam { get; set; }
    public decimal Odr { get; set; }
    public string Odt { get; set; }
    public decimal Olam { get; set; }
    public decimal Olr { get; set; }
    public string Olt { get; set; }
    public decimal Prdis { get; set; }
    public decimal Spro { get; set; }
    public string Sstid { get; set; }
    public string Sstt { get; set; }
    public decimal Tcpbs { get; set; }
    public decimal Tsstam { get; set; }
    public decimal Vam { get; set; }
    public decimal Vop { get; set; }
    public decimal Vra { get; set; }
}

public class PaymentDto
{
    public string Acn { get; set; }
    public string Iinn { get; set; }
    public string Pcn { get; set; }
    public long Pdt { get; set; }
    public string Pid { get; set; }
    public string Trn { get; set; }
}
