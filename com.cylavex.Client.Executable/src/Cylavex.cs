/*
 * Runs a command-line front end that reads the first argument as a command, parses the remaining
 * arguments, and passes them to the client library's ConfigurationSetup, MessageFactory and
 * MessageObject. Main dispatches to one handler per command. Each handler lists the Parameter
 * fields it requires or accepts and calls ParseArguments to fill their data. It then configures
 * the store or builds, verifies or sends a message, and writes the result to the console or a
 * file. The Parameter fields are state shared between ParseArguments and the handler that reads
 * them, so parsing must come first. Usage errors exit with 1 and any exception exits with 2.
 */
using System;
using System.IO;
using System.Xml;
using System.Runtime.InteropServices;
using com.cylavex.Client;

namespace com.cylavex.Client.Executable {
  /// <summary>
  /// Holds one command-line option. name and shortName are the spellings matched against an
  /// argument, and data is the argument that followed it, left null when the option was absent. For
  /// -a pairs, name holds the attribute name, shortName stays null and data holds the value.
  /// </summary>
  public class Parameter {
    public String name;
    public String shortName;
    public String data;
    public Parameter(String name, String shortName, String data) {
      this.name = name;
      this.shortName = shortName;
      this.data = data;
    }
    public Parameter(String name, String shortName) {
      this.name = name;
      this.shortName = shortName;
      this.data = null;
    }
    public Parameter() {
      this.name = null;
      this.shortName = null;
      this.data = null;
    }
  };

  public class Executable {

    // Parameters
    private Parameter path = new Parameter("--path", "-p");
    /// <summary>
    /// One Executable shares these instances across its handlers, and ParseArguments clears their
    /// data on every call. Short forms such as -if and -of are compared as whole arguments, so -i
    /// never matches -if.
    /// </summary>
    private Parameter serverURL = new Parameter("--serverurl", "-r");
    private Parameter username = new Parameter("--username", "-u");
    private Parameter password = new Parameter("--password", "-w");
    private Parameter attribute = new Parameter("--attribute", "-a");
    private Parameter signature = new Parameter("--signature", "-s");
    private Parameter data = new Parameter("--data", "-d");
    private Parameter token = new Parameter("--token", "-t");
    private Parameter id = new Parameter("--identifier", "-i");
    private Parameter messagetype = new Parameter("--messagetype", "-m");
    private Parameter inputfile = new Parameter("--inputfile", "-if");
    private Parameter outputfile = new Parameter("--outputfile", "-of");

    //-------------------------------------------------------------------------

    private void ParseArguments(String[] args, Parameter[] needed, Parameter[] optional, Parameter[] attributes) {
      // ParseArguments makes three passes over the whole of args: one for -a pairs, then one for
      // needed options, then one for optional options. After those passes it checks that every
      // needed option got a value. i counts the attribute pairs stored in the first pass and is
      // reused as an inner index afterwards.
      int i = 0;
      int j = 0;

      //----

      if(attributes != null)
        for(int n = 0; n < attributes.Length; n++)
          attributes[n] = new Parameter();

      // Clearing data here is what makes the final null check mean "not given in this args".
      if(needed != null)
        for(j=0; j < needed.Length; j++)
          needed[j].data = null;

      if(optional != null)
        for(j=0; j < optional.Length; j++)
          optional[j].data = null;
      

      // Each -a or --attribute uses the next two arguments as name and value, stored in order. For
      // example, "-payinit -p /opt -a AMOUNT 1560 -a CURRENCY EUR" fills attributes[0] with
      // AMOUNT/1560 and attributes[1] with CURRENCY/EUR, and every other slot keeps a null name.
      // When attributes is null the pass is skipped, so -a pairs are then ignored by the handler.
      for(j=0; attributes != null && j < args.Length; j++) {
        if(args[j].Equals("--attribute") || args[j].Equals("-a")) {
          j++;
          // A trailing "-a" or "-a NAME" with no value after it fails here or at the next check,
          // before anything is stored for that pair.
          if(j >= args.Length)
            throw new Exception("Cylavex.ParseArguments(1): invalid parameter format");
          attributes[i].name = args[j];
          j++;
          if(j >= args.Length)
            throw new Exception("Cylavex.ParseArguments(2): invalid parameter format");
          attributes[i].data = args[j];
          // The arrays the handlers pass have 50 slots, so a 51st -a pair indexes past the end and
          // throws. Main then reports that exception as an Error line with exit code 2.
          i++;
        }
      }


      // The argument after a matching option becomes its data, and j skips past it. If an option
      // repeats, the last occurrence wins: "-p /a -p /b" leaves path.data as "/b".
      for(j=0; needed != null && j < args.Length; j++)
        for(i=0; i < needed.Length; i++)
          if(needed[i].name.Equals(args[j]) || needed[i].shortName.Equals(args[j])) {
            j++;
            if(j >= args.Length)
              throw new Exception("Cylavex.ParseArguments(3): invalid parameter format");
            needed[i].data = args[j];
          }


      // Optional options are matched the same way, but nothing checks for them afterwards, so an
      // absent one simply keeps null data.
      for(j=0; optional != null && j < args.Length; j++)
        for(i=0; i < optional.Length; i++)
          if(optional[i].name.Equals(args[j]) || optional[i].shortName.Equals(args[j])) {
            j++;
            if(j >= args.Length)
              throw new Exception("Cylavex.ParseArguments(4): invalid parameter format");
            optional[i].data = args[j];
          }

      // The check only looks for null, so an empty string given as a value counts as supplied. The
      // message names the long form, for example "--path".
      if(needed != null)
        for(i=0; i < needed.Length; i++)
          if(needed[i].data == null)
            throw new Exception("Cylavex.ParseArguments(5): required parameter " + needed[i].name + " is missing");
    }

    /// <summary>
    /// -conf needs path, server URL, username and password. The -a pairs are then set as default
    /// attributes, as -attr does.
    /// </summary>
    private void Configure(String[] args) {
      // All four values must be present before the ConfigurationSetup is created. The -a pairs are
      // optional, and an unused slot just has a null name.
      Parameter[] needed = new Parameter[]{ path, serverURL, username, password };
      Parameter[] attributes = new Parameter[50];
      ParseArguments(args, needed, null, attributes);

      ConfigurationSetup cs = new ConfigurationSetup();
      // The same ConfigurationSetup instance is pointed at --path first, and then Reconfigure and
      // SetDefaultAttributes are called on it in that order.
      cs.SetConfiguration(path.data);

      cs.Reconfigure(serverURL.data, username.data, password.data);
      SetDefaultAttributes(cs, attributes);
    }

    /// <summary>
    /// -attr sets each -a pair in default.xml of the configuration at --path.
    /// </summary>
    private void SetAttributes(String[] args) {
      Parameter[] needed = new Parameter[]{ path };
      Parameter[] attributes = new Parameter[50];
      ParseArguments(args, needed, null, attributes);

      // Only --path is required, so "-attr -p DIR" with no -a pairs creates the setup and writes
      // nothing.
      ConfigurationSetup cs = new ConfigurationSetup();
      cs.SetConfiguration(path.data);
      SetDefaultAttributes(cs, attributes);
    }

    /// <summary>
    /// Skips empty slots by their null name and writes the remaining pairs to default.xml in the
    /// order they appeared in args.
    /// </summary>
    private void SetDefaultAttributes(ConfigurationSetup cs, Parameter[] attributes) {
      for(int i=0; i < attributes.Length; i++)
        if(attributes[i].name != null)
          cs.SetAttribute("default.xml", attributes[i].name, attributes[i].data);
    }

    /// <summary>
    /// Takes no optional options, so apart from -a pairs, only --path affects the message.
    /// </summary>
    private void CreatePayInit(String[] args) {
      Parameter[] needed = new Parameter[]{ path };
      Parameter[] attributes = new Parameter[50];
      ParseArguments(args, needed, null, attributes);

      // Create MessageFactory instance and load configuration
      MessageFactory mf = new MessageFactory();
      mf.Open(path.data);            

      // Attributes from -a are set on the message after the factory creates it. The URL is then
      // printed with no trailing newline, so a caller capturing stdout gets just the URL.
      MessageObject msg = mf.CreatePayInit();
      
      for(int i=0; i < attributes.Length; i++)
        if(attributes[i].name != null)
          msg.SetAttribute(attributes[i].name, attributes[i].data);

      Console.Write(msg.GetUrl());
    }

    /// <summary>
    /// Builds the message the same way as CreatePayInit but prints the POST form of the offer as
    /// one XML element instead of a URL.
    /// </summary>
    private void GetPayInitPost(String[] args) {
      Parameter[] needed = new Parameter[]{ path };
      Parameter[] attributes = new Parameter[50];
      ParseArguments(args, needed, null, attributes);

      // Create MessageFactory instance and load configuration
      MessageFactory mf = new MessageFactory();
      mf.Open(path.data);            

      MessageObject msg = mf.CreatePayInit();
      
      for(int i=0; i < attributes.Length; i++)
        if(attributes[i].name != null)
          msg.SetAttribute(attributes[i].name, attributes[i].data);

      // The returned URL is discarded. The call still runs on msg before the three post getters
      // read from it.
      msg.GetUrl();
      String pData = msg.GetPostData();
      String pUrl = msg.GetPostUrl();
      String pSignature = msg.GetPostSignature();

      XmlDocument doc = new XmlDocument();
      // XmlDocument.CreateNode with XmlDeclaration gives version 1.0. It has to be appended before
      // the root, because a declaration is only allowed as a document's first node.
      XmlNode decl = doc.CreateNode(XmlNodeType.XmlDeclaration, null, null);
      doc.AppendChild(decl);
      XmlElement root = doc.CreateElement("PayInitPost");
      doc.AppendChild(root);
      root.SetAttribute("Url", pUrl);
      root.SetAttribute("Signature", pSignature);
      root.SetAttribute("Data", pData);
      // The output is a single line, such as <?xml version="1.0"?><PayInitPost Url="..."
      // Signature="..." Data="..." />. XmlDocument escapes quotes and ampersands in the attribute
      // values.
      Console.Write(doc.InnerXml);
    }

    /// <summary>
    /// Passes null for attributes, so -a pairs on this command are ignored. The data and signature
    /// are handed to the factory as given.
    /// </summary>
    private void VerifyPayConfirm(String[] args) {
      Parameter[] needed = new Parameter[]{ path, data, signature };
      Parameter[] optional = new Parameter[]{ outputfile };
      ParseArguments(args, needed, optional, null);
     
      // Create MessageFactory instance and load configuration
      MessageFactory mf = new MessageFactory();
      mf.Open(path.data);            

      MessageObject msg = mf.VerifyPayConfirm(data.data, signature.data);

      // With -of, the verified message's XML is written to that file, which can later be fed to
      // -capt through -if. Without -of it goes to the console.
      if(outputfile.data != null)
        SaveObject(msg, outputfile.data);
      else
        PrintObject(msg);
    }

    /// <summary>
    /// Accepts two forms: --identifier with an optional --token, or --inputfile alone.
    /// </summary>
    private void Capture(String[] args) {
      Parameter[] needed = new Parameter[]{ path };
      Parameter[] optional = new Parameter[]{ inputfile, outputfile, id, token };
      Parameter[] attributes = new Parameter[50];
      ParseArguments(args, needed, optional, attributes);

      // Rejects the cases in turn: "-i 42" passes, "-i 42 -t X" passes and "-if f.xml" passes,
      // while "-if f.xml -t X" fails below and giving neither -i nor -if fails here.
      if(id.data == null && inputfile.data == null)
        throw new Exception("Cylavex.Capture: missing argument --identifier");

      if(inputfile.data != null) {
        if(token.data != null || id.data != null)
          throw new Exception("Cylavex.Capture: specify either --inputfile or --identifier (optional --token)");
      }

      // Create MessageFactory instance and load configuration
      MessageFactory mf = new MessageFactory();
      mf.Open(path.data);

      MessageObject msg;
      if(inputfile.data == null)
        msg = mf.CreatePayComplete(id.data, token.data);
      else {
        // This request object only serves as a holder for the file's XML, so its ID and TOKEN
        // attributes can be read back as the handle for the PayComplete.
        msg = mf.CreateRequest("ERROR");
        LoadObject(msg, inputfile.data);
        // msg is replaced by the PayComplete, so the loaded object is used only for these two
        // values.
        msg = mf.CreatePayComplete(msg.GetAttribute("ID"), msg.GetAttribute("TOKEN"));
      }

      // Extra -a pairs are set on the PayComplete after it is built from the ID and token, in
      // either form.
      for(int i=0; i < attributes.Length; i++)
        if(attributes[i].name != null)
          msg.SetAttribute(attributes[i].name, attributes[i].data);

      // Capture returns a separate response object, and that response, not the request, is what
      // gets saved or printed.
      MessageObject result = msg.Capture();

      if(outputfile.data != null)
        SaveObject(result, outputfile.data);
      else
        PrintObject(result);
    }

    /// <summary>
    /// Any message type named by -m is created and sent, with the -a pairs as its attributes.
    /// </summary>
    private void Execute(String[] args) {
      Parameter[] needed = new Parameter[]{ path, messagetype };
      Parameter[] optional = new Parameter[]{ outputfile };
      Parameter[] attributes = new Parameter[50];
      ParseArguments(args, needed, optional, attributes);

      if(messagetype.data == null)
        throw new Exception("Cylavex.Execute: missing argument --messagetype");

      // Create MessageFactory instance and load configuration
      MessageFactory mf = new MessageFactory();
      mf.Open(path.data);

      MessageObject msg = mf.CreateRequest(messagetype.data);

      for(int i=0; i < attributes.Length; i++)
        if(attributes[i].name != null)
          msg.SetAttribute(attributes[i].name, attributes[i].data);

      // Execute returns the response as a new MessageObject. The output path, -of file or console,
      // is the same as for Capture.
      MessageObject result = msg.Execute();

      if(outputfile.data != null)
        SaveObject(result, outputfile.data);
      else
        PrintObject(result);
    }

    //-------------------------------------------------------------------------

    private void LoadObject(MessageObject msg, String filename) {
      // The whole file is read as one string, and the finally block closes the reader even if
      // LoadXml throws.
      StreamReader reader = new StreamReader(filename);
      try {
        msg.LoadXml(reader.ReadToEnd());
      } finally {
        reader.Close();
      }
    }

    private void SaveObject(MessageObject msg, String filename) {
      // StreamWriter creates the file or overwrites an existing one. The finally block closes it
      // so the XML is flushed even if Xml() throws.
      StreamWriter writer = new StreamWriter(filename);
      try {
        writer.Write(msg.Xml());
      } finally {
        writer.Close();
      }
    }

    private void PrintObject(MessageObject msg) {
      // Printed without a trailing newline, like the other console outputs.
      Console.Write(msg.Xml());
    }  

    //-------------------------------------------------------------------------
    /*
     * Assembly registration for COM
     */

    private static void RegisterAssembly() {

      // The instance is created only so its type can locate the assembly that holds
      // MessageFactory.
      MessageFactory mf = new MessageFactory();

      RegistrationServices rs = new RegistrationServices();

      // SetCodeBase records the assembly's location in the registration. RegisterAssembly returns
      // false when it finds no types to register, and that is turned into an exception, giving
      // exit code 2.
      if(!rs.RegisterAssembly(mf.GetType().Assembly,AssemblyRegistrationFlags.SetCodeBase))
        throw new Exception("Failed To Register for COM");
    }

    //-------------------------------------------------------------------------
    /*
     * Assembly unregistration for COM
     */
    private static void UnregisterAssembly() {

      // The assembly is located the same way as in RegisterAssembly, so both commands act on the
      // same library.
      MessageFactory mf = new MessageFactory();

      RegistrationServices rs = new RegistrationServices();

      if(!rs.UnregisterAssembly(mf.GetType().Assembly))
        throw new Exception("Failed To Unregister COM");
    }

    //-------------------------------------------------------------------------

    private void ShowVersion() {

      // All the details come from the assembly that holds MessageFactory, along with
      // ClientVersion.ProtocolVersion.
      MessageFactory mf = new MessageFactory();
      Console.Write("\nCYLAVEX COMMAND LINE UTILITY\n" + 
                    "\nVersion of Cylavex Client Library:" +
                      "\n  ClientProtocolVersion = " + ClientVersion.ProtocolVersion +
                      "\n  Assembly = " + mf.GetType().Assembly.FullName +
                      "\n  CodeBase = " + mf.GetType().Assembly.CodeBase +
                      "\n  Location = " + mf.GetType().Assembly.Location +
                      "\n  GACache  = " + mf.GetType().Assembly.GlobalAssemblyCache +
                      "\n  Runtime  = " + mf.GetType().Assembly.ImageRuntimeVersion +
                      "\n");
    }

    //-------------------------------------------------------------------------

    private static void DisplayUsage() {
      // The text is printed exactly as written. Only "-h" or "--help" in the first position
      // reaches it.
      Console.Write(
        "\nCYLAVEX COMMAND LINE UTILITY\n" +
        "\n       syntax: cylavex option [arguments]\n" +
        "\nThe cylavex command line utility allows access to the Cylavex Application" +
        "\nComponent. The SAC exposes a set of interfaces for transaction processing" +
        "\nand administration.\n" +      
      		"\n"+
        "\n      Configuration options:"+
        "\n               -conf               Starts the configuration process"    +
        "\n               -attr               Sets default attributes" +
        "\n"+
        "\n      Transaction options:"+     
        "\n               -payinit            Creates a digital offer"     +
        "\n               -getpayinitpost     Creates a digital offer for POST"     +
        "\n               -payconfirm         Verifies the cylavex reservation"     +
        "\n               -capt               Financial transfer"     +
        "\n"+
        "\n      Additional options:" +
        "\n               -exec               General message exchange" +
        "\n               -h, --help          Shows this help"    +
        "\n"+
        "\n"+
        "\n      Arguments:" +
        "\n               -p, --path          path to your cylavex component" +         
        "\n               -r, --serverurl     URL to the cylavex server" +
        "\n               -u, --username      unique identification of each user" +
        "\n               -w, --password"   +
        "\n               -a, --attribute     cylavex attributes" +
        "\n               -s, --signature" +
        "\n               -d, --data          XML encoded string" +
        "\n               -t, --token         aditional signed data" +
        "\n               -i, --identifier    unique transaction identifier" +
        "\n               -m, --messagetype   cylavex message type" +
        "\n               -if, --inputfile    input filename" +
        "\n               -of, --outputfile   output filename" +
        "\n"+
        "\n"+
        "\n" +
        "\nUSAGE:" +
        "\n-----"+
        "\n" +
        "\n   Configuration:"+
        "\n   -------------"+ 
        "\n         Defines the path for the configuration store, creates" +
        "\n         or updates the cylavex client module in the specified" +
        "\n         path and sets the default attributes."+
        "\n"+
        "\n"+
        "\n      syntax:"+
        "\n         cylavex -conf --path --serverurl --username --password \\"+
        "\n                  { --attribute AttributeName DefaultValue }"+
        "\n"+
        "\n      e.g. cylavex -conf -p /opt/cylavex \\"+
        "\n                    -r https://test.payment.example/user/setup.asp \\" +
        "\n                    -u <username> -w <password>" +
        "\n"+
        "\n           ServerURL: <https://test.payment.example/user/setup.asp>" +
        "\n                      as default."+
        "\n"+
        "\n           test password and username..."+
        "\n"+
        "\n"+
        "\n      Set default attributes seperately:"+
        "\n"+
        "\n      syntax:"+
        "\n         cylavex -attr --path { --attribute AttributeName DefaultValue }"+
        "\n"+
        "\n      e.g. cylavex -attr -p /opt/cylavex -a DELIVERY no -a ALLOWCOLLECT no"+
        "\n" +
        "\n" +
        "\n"+
        "\n   Digital offer (PayInit message creation):"+
        "\n   -------------"+
        "\n         The digital offer is the starting point of a transaction."+
        "\n         It's data is digitally signed by the issuing merchant"+
        "\n         and packed into an URL called \"PayInit message\". Needs"+
        "\n         all the mandatory PayInit attributes, which are not set in"+
        "\n         the default attributes (/{CYLAVEX_DIR}/default.xml)."+
        "\n"+
        "\n"+
        "\n      syntax:"+
        "\n         cylavex -payinit --path { --attribute AttributeName Value }" +
        "\n\n" +

        "\n      e.g. cylavex -payinit -p /opt/cylavex -a AMOUNT 1560 -a CURRENCY EUR \\" +
        "\n                    -a DESCRIPTION \"Test Purchase with cylavex\" \\" +
        "\n                    -a SUCCESSLINK <success link> -a BACKLINK <back link>" +
        "\n                    -a FAILLINK <fail link> -a ACCOUNTID <account id>" +
        "\n"        +

        "\n           SUCCESSLINK: A URL identifing the web page to dispay after the" +
        "\n                        reservation has been succesfully completed. The" +
        "\n                        comfirmation message will be appended to this URL."+
        "\n"+
        "\n           FAILLINK:    This parameter indicates the page to display after" +
        "\n                        a reservation attempt has failed."+
        "\n"+
        "\n           BACKLINK:    This page is displayed in the client's browser if" +
        "\n                        the transaction is aborted."+
        "\n"+
        "\n"+
        "\n"+
        "\n   Reservation (PayConfirm message verification):"+
        "\n   -----------"+
        "\n         Checks the PayInit message, which was sent by the Cylavex"+
        "\n         host. Parameters must not be URL-encoded.\n" +
        "\n" +
        "\n      syntax:"+
        "\n         cylavex -payconfirm --path --data --signature { --outputfile }" +
        "\n"+
        "\n      e.g. cylavex -payconfirm -p /opt/cylavex/ -d < datastring > \\" +
        "\n                     -s < signature >"+
        "\n"+
        "\n         If the message have been verified successfully, the XML-encoded"+
        "\n         data string could be stored in a file for a later use (eg. capturing)." +
        "\n         In this case specify the path with the '--outputfile' argument."+
        "\n" +
        "\n" +
        "\n"+
        "\n   Financial transfer (Capturing):"+
        "\n   -----------------"+
        "\n         Creates the PayComplete message, sends it to the Cylavex"+
        "\n         host and checks the response. Id and Token can be taken"+
        "\n         from the PayConfirm Message or from a file if a valid argument" +
        "\n         '--inputfile' is specified (Id+Token=Transaction Handle)."+
        "\n"+
        "\n"+
        "\n      syntax:"+
        "\n         cylavex -capt --path --identifier --token" +
        "\n                  { --attribute AttributeName Value }" +
        "\n" +
        "\n         cylavex -capt --path --inputfile { --attribute AttributeName Value }" +
        "\n"+
        "\n      e.g. cylavex -capt -p /opt/cylavex/ -if ./confirmed.xml" +
        "\n"     +
        "\n" +
        "\n" +
        "\n   General message exchange: Creates a Cylavex request," +
        "\n   ------------------------  adds additional attributes," +
        "\n                             sends it to the host and gets the response.\n" +
        "\n      cylavex -exec -p Path -m MsgType [-of FileName] {-a AttributeName Value }" +
        "\n      e.g. cylavex -exec -p /opt/cylavex -m Authorization -of ./exec.log -a ATTRIBUTES" +
        "\n" +
        "\n" +
        "\n" +
        "\nRETURN VALUES:" +
        "\n-------------"+
        "\n   cylavex returns 0 on success, 1 on wrong usage, else the error code"+
        "\n   returned by the Cylavex API.\n");
    }

    //-------------------------------------------------------------------------
    //-------------------------------------------------------------------------
    //-------------------------------------------------------------------------

    [STAThread]
    public static void Main(String[] args) {

      // Every exception from the commands ends here and is printed as a single "Error:" line, with
      // exit code 2.
      try {
        // Exit code 1 marks usage errors, here and for an unknown option. Normal completion leaves
        // the default of 0.
        if(args.Length == 0) {
          Console.WriteLine("Error: not enough parameters specified;");
          Console.WriteLine("type cylavex -h to view usage\r\n");
          Environment.ExitCode = 1;
          return;
        }

        // Only the first argument selects the command. A later "-h" reaches the handler as an
        // ordinary argument.
        if(args[0].Equals("-h") || args[0].Equals("--help")) {
          DisplayUsage();
          return;
        }

        // The instance is needed by the handlers that use the shared Parameter fields. The
        // register and unregister paths are static and do not use it.
        Executable exe = new Executable();

        if(args[0].Equals("-conf")) {
          exe.Configure(args);
          return;
        }

        if(args[0].Equals("-attr")) {
          exe.SetAttributes(args);
          return;
        }

        if(args[0].Equals("-payinit")) {
          exe.CreatePayInit(args);
          return;
        }

        if(args[0].Equals("-getpayinitpost")) {
          exe.GetPayInitPost(args);
          return;
        }

        if(args[0].Equals("-payconfirm")) {
          exe.VerifyPayConfirm(args);
          return;
        }

        if(args[0].Equals("-capt")) {
          exe.Capture(args);
          return;
        }

        if(args[0].Equals("-exec")) {
          exe.Execute(args);
          return;
        }

        // These commands take no further arguments, and any that are given are ignored.
        if(args[0].Equals("-register")) {
          RegisterAssembly();
          return;
        }

        if(args[0].Equals("-unregister")) {
          UnregisterAssembly();
          return;
        }

        // Any arguments after -version are ignored as well.
        if(args[0].Equals("-version")) {
          exe.ShowVersion();
          return;
        }

        // An unknown command falls through every branch to here.
        Console.WriteLine("Error: unknown option " + args[0] + ";");
        Console.WriteLine("type cylavex -h to view usage\r\n");
        Environment.ExitCode = 1;

      } catch (Exception ex) {
        // Only the exception's message is printed, with no type or stack trace. For example, a
        // missing --path prints "Error: Cylavex.ParseArguments(5): required parameter --path is
        // missing".
        Console.WriteLine("Error: " + ex.Message + "\r\n");
        Environment.ExitCode = 2;
      }
    }
  }
}
