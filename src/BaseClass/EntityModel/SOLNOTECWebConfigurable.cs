/*
 * Holds a web-setup flag and a page address as two plain properties whose setters do no checks.
 */
namespace SOLNOTEC.BaseClass.EntityModel
{
    [SOLNOTECApi("webConfigurable")]
    public class SOLNOTECWebConfigurable  
    {
	    /// <summary>
	    /// Starts true even though the address below starts empty.
	    /// </summary>
	    bool _hasUrl=true;
	    public bool hasUrl
	    {
		    get => _hasUrl; 
		    set { _hasUrl = value;}
	    }
	    
	    string _url=string.Empty;
    	public string url 
    	{
    		get => _url; 
    		set { _url = value; }
    	}
    }
}
