// Stand-in for the accounting package's SDK (a COM server that runs only inside the Windows
// accounting program): the enumerations the plugin passes to it.
namespace PeachtreeAccounting
{
    /// <summary>
    /// The objects that can be exported or imported; each is kept in the company folder as
    /// &lt;name without the peachwIEObj prefix&gt;.xml.
    /// </summary>
    public enum PeachwIEObj
    {
        peachwIEObjCustomerList,
        peachwIEObjVendorList,
        peachwIEObjContactsList,
        peachwIEObjInventoryItemsList,
        peachwIEObjInventoryItemDefaults,
        peachwIEObjSalesOrders,
        peachwIEObjSalesJournal,
        peachwIEObjPurchaseOrderJournal,
        peachwIEObjItemTaxTypes,
        peachwIEObjSalesTaxCodes
    }

    public enum PeachwIEFilterOperation
    {
        peachwIEFilterOperationRange,
        peachwIEFilterOperationEqualTo
    }

    public enum PeachwIEDateFilterOperation
    {
        peachwIEDateFilterOperationAll,
        peachwIEDateFilterOperationRange
    }

    public enum PeachwIEFileType
    {
        peachwIEFileTypeXML
    }

    public enum peachwExpFileExistsOpt
    {
        peachwExpFileExistsOpt_OverwriteWithoutAsking
    }
}
