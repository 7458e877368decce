/*
 * Plain data holders for an invoice date and link, and a product quantity change.
 */
namespace HelpDesk.Models;

public class FsInvoice
{
    public DateTime Date;

    public string Url;
}

public class FsSubChange
{
    public DateTime Date;

    public string ProductName;

    public int QtyFrom;

    public int QtyTo;
}
