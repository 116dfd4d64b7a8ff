/*
 * Looks up a stored payment record by an identifier taken from the action's inputs and exposes its
 * fields as action outputs. The constructor registers the action type, one input attribute and ten
 * named outputs with the host, each keyed by the GUID fields below. When the host calls Run, the
 * supplied request id is parsed as a GUID and passed to the spPayWay_GetPayment stored procedure.
 * The first returned row is copied column by column into outputs. Any failure along the way is
 * reported as a message, and the result keeps its initial error-and-stop state.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Web.UI;
using System.Web.UI.WebControls;
using Intelledox.Action;
using Intelledox.QAWizard;
using Intelledox.Model;
using System.Collections.Generic;

namespace PayWayConnector
{
    public class CheckPayment : ActionProvider
    {
        /// <summary>
        /// Used as the registered display name and as the prefix of the error message title in Run.
        /// </summary>
        private readonly string _actionName = "Check PayWay Payment";
        /// <summary>
        /// Returned by ActionTypeID, so every Register call in the constructor and the host's
        /// lookup of this action share this one id.
        /// </summary>
        private readonly Guid _actionTypeId = new Guid("998530C3-662E-452F-ACDD-C71447CCC1F3");
        /// <summary>
        /// Id of the only input attribute; Run picks the request id from the input whose
        /// ElementTypeId equals this value.
        /// </summary>
        private readonly Guid _attribute_RequestPaymentId = new Guid("2015B11B-2252-44A6-BF02-742C186E4EF4");

        /// <summary>
        /// Each output has an ID and title pair that is used both when registering in the
        /// constructor and when building the ActionOutput in Run, so changing one side without the
        /// other breaks the mapping.
        /// </summary>
        private readonly Guid _outputAttribute_PaymentReference = new Guid("B0ABA7E3-2EB5-457B-8370-378D52C1B573");
        private readonly string _outputAttribute_PaymentReferenceTitle = "Payment Reference";
        private readonly Guid _outputAttribute_PaymentAmount = new Guid("58AE0133-12A0-4957-84A6-64B8E1D5BCE6");
        private readonly string _outputAttribute_PaymentAmountTitle = "Payment Amount";
        private readonly Guid _outputAttribute_SettlementDate = new Guid("B20300E2-6451-4286-8265-A7B868001E22");
        private readonly string _outputAttribute_SettlementDateTitle = "Settlement Date";
        private readonly Guid _outputAttribute_ResponseCode = new Guid("60B7FC9F-FF85-4F04-ADDC-E45774A97F4B");
        private readonly string _outputAttribute_ResponseCodeTitle = "Response Code";
        private readonly Guid _outputAttribute_ResponseText = new Guid("BB3E7A46-3608-421C-9083-6985C3CC23A1");
        private readonly string _outputAttribute_ResponseTextTitle = "Response Text";
        private readonly Guid _outputAttribute_SummaryCode = new Guid("74A04541-044F-491A-ACF2-74AD1DA8574B");
        private readonly string _outputAttribute_SummaryCodeTitle = "Summary Code";
        private readonly Guid _outputAttribute_SummaryText = new Guid("39CE42F1-7542-4D0E-9767-E266ABA4FBBA");
        private readonly string _outputAttribute_SummaryTextTitle = "Summary Text";
        private readonly Guid _outputAttribute_ProcessedDate = new Guid("08CE02D1-D68C-4ABE-BE1F-62776F67FB58");
        private readonly string _outputAttribute_ProcessedDateTitle = "Processed Date";
        private readonly Guid _outputAttribute_ReceiptNumber = new Guid("EBA51871-F0B8-41E3-9880-C3D1983E0C0A");
        private readonly string _outputAttribute_ReceiptNumberTitle = "Receipt Number";
        private readonly Guid _outputAttribute_TransactionStatus = new Guid("A9A0B60D-D10D-42DD-A79B-6FACC0BD020A");
        private readonly string _outputAttribute_TransactionStatusTitle = "Transaction Status";

        /// <summary>
        /// Registration runs on every construction: connector settings first, then the action type
        /// under the connector's license key, then the input attribute, then the outputs in the
        /// order shown.
        /// </summary>
        public CheckPayment()
        {
            PayWayConnectorSettings.RegisterConnectorSettings();

            RegisterActionType(ActionTypeID(), _actionName, false, PayWayConnectorSettings.GetLicenseModuleKey());

            RegisterActionAttribute(ActionTypeID(), _attribute_RequestPaymentId, "Request Payment Id", 1, false);

            RegisterActionOutput(ActionTypeID(), _outputAttribute_PaymentReference, _outputAttribute_PaymentReferenceTitle);
            RegisterActionOutput(ActionTypeID(), _outputAttribute_PaymentAmount, _outputAttribute_PaymentAmountTitle);
            RegisterActionOutput(ActionTypeID(), _outputAttribute_SettlementDate, _outputAttribute_SettlementDateTitle);
            RegisterActionOutput(ActionTypeID(), _outputAttribute_ResponseCode, _outputAttribute_ResponseCodeTitle);
            RegisterActionOutput(ActionTypeID(), _outputAttribute_ResponseText, _outputAttribute_ResponseTextTitle);
            RegisterActionOutput(ActionTypeID(), _outputAttribute_SummaryCode, _outputAttribute_SummaryCodeTitle);
            RegisterActionOutput(ActionTypeID(), _outputAttribute_SummaryText, _outputAttribute_SummaryTextTitle);
            RegisterActionOutput(ActionTypeID(), _outputAttribute_ProcessedDate, _outputAttribute_ProcessedDateTitle);
            RegisterActionOutput(ActionTypeID(), _outputAttribute_ReceiptNumber, _outputAttribute_ReceiptNumberTitle);
            RegisterActionOutput(ActionTypeID(), _outputAttribute_TransactionStatus, _outputAttribute_TransactionStatusTitle);


        }

        /// <summary>
        /// Produces outputs only on the success path; on any exception the host gets the error
        /// result, with no outputs set, plus a message.
        /// </summary>
        public override ActionResult Run(ActionProperties properties)
        {
            // The default is ErrorStopRules, and only the last step of the try block switches it
            // to Success, so any throw before that leaves the failure state in place.
            ActionResult result = new ActionResult() { Result = Intelledox.QAWizard.Design.ActionResultType.ErrorStopRules };
            string requestPaymentId = string.Empty;

            try
            {   
                // Inputs with other element ids are ignored; if several inputs carry the request
                // attribute, the last one wins.
                foreach (RoutingOption input in properties.ActionInputs)
                {
                    if (input.ElementTypeId == _attribute_RequestPaymentId) requestPaymentId = input.OutputValue;
                }
                // A null or empty value also covers the case where the attribute was never
                // supplied, and sends control straight to the catch block.
                if(string.IsNullOrEmpty(requestPaymentId)) throw new ApplicationException("No Request Payment Id supplied in CheckPayment Action, check Attibutes in Design.");
               
                // SqlClient rejects an OLE DB Provider keyword, so that exact substring is
                // stripped from the shared connection string before use.
                using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString.Replace("Provider=SQLOLEDB.1;",""))) 
                {
                    conn.Open();
                    SqlCommand command = new SqlCommand()
                    {
                        Connection = conn,
                        CommandText = "spPayWay_GetPayment",
                        CommandType = CommandType.StoredProcedure
                    };
                    // The constructor of Guid throws FormatException for text that is not in GUID
                    // form; that exception is caught below and reported like any other error.
                    command.Parameters.AddWithValue("@RequestPaymentId", new Guid(requestPaymentId));

                    SqlDataReader reader = command.ExecuteReader();

                    // An empty result set is treated as an error rather than producing empty
                    // outputs.
                    if (!reader.HasRows) throw new ApplicationException("Unable to find PayWay Payment Id");
                    // Only the first row is read; any further rows returned by the procedure are
                    // ignored.
                    reader.Read();

                    // Each value is the raw column object from the reader, so a NULL column
                    // arrives as DBNull.Value rather than null, and a missing column name makes
                    // the indexer throw.
                    List<ActionOutput> outputs = new List<ActionOutput>();
                    ActionOutput pReference = new ActionOutput()
                    {
                        ID = _outputAttribute_PaymentReference,
                        Name = _outputAttribute_PaymentReferenceTitle,
                        Value = reader["PaymentReference"]
                    };
                    outputs.Add(pReference);

                    ActionOutput pAmount = new ActionOutput()
                    {
                        ID = _outputAttribute_PaymentAmount,
                        Name = _outputAttribute_PaymentAmountTitle,
                        Value = reader["PaymentAmount"]
                    };
                    outputs.Add(pAmount);

                    ActionOutput sDate = new ActionOutput()
                    {
                        ID = _outputAttribute_SettlementDate,
                        Name = _outputAttribute_SettlementDateTitle,
                        Value = reader["SettlementDate"]
                    };
                    outputs.Add(sDate);

                    ActionOutput rCode = new ActionOutput()
                    {
                        ID = _outputAttribute_ResponseCode,
                        Name = _outputAttribute_ResponseCodeTitle,
                        Value = reader["ResponseCode"]
                    };
                    outputs.Add(rCode);

                    ActionOutput rText = new ActionOutput()
                    {
                        ID = _outputAttribute_ResponseText,
                        Name = _outputAttribute_ResponseTextTitle,
                        Value = reader["ResponseText"]
                    };
                    outputs.Add(rText);

                    ActionOutput sCode = new ActionOutput()
                    {
                        ID = _outputAttribute_SummaryCode,
                        Name = _outputAttribute_SummaryCodeTitle,
                        Value = reader["SummaryCode"]
                    };
                    outputs.Add(sCode);

                    ActionOutput sText = new ActionOutput()
                    {
                        ID = _outputAttribute_SummaryText,
                        Name = _outputAttribute_SummaryTextTitle,
                        Value = reader["SummaryText"]
                    };
                    outputs.Add(sText);

                    // The output is titled Processed Date, but the value comes from the
                    // ProcessedDateUTC column.
                    ActionOutput pDate = new ActionOutput()
                    {
                        ID = _outputAttribute_ProcessedDate,
                        Name = _outputAttribute_ProcessedDateTitle,
                        Value = reader["ProcessedDateUTC"]
                    };
                    outputs.Add(pDate);

                    ActionOutput rNumber = new ActionOutput()
                    {
                        ID = _outputAttribute_ReceiptNumber,
                        Name = _outputAttribute_ReceiptNumberTitle,
                        Value = reader["ReceiptNumber"]
                    };
                    outputs.Add(rNumber);

                    ActionOutput tStatus = new ActionOutput()
                    {
                        ID = _outputAttribute_TransactionStatus,
                        Name = _outputAttribute_TransactionStatusTitle,
                        Value = reader["TransactionStatus"]
                    };
                    outputs.Add(tStatus);

                    // All ten columns have been read by this point, so closing here cannot lose
                    // data that the outputs need.
                    reader.Close();
                    conn.Close();

                    // Outputs and Success are assigned only after every column read has succeeded,
                    // so the host never sees a partial output list marked as successful.
                    result.Outputs = outputs;
                    result.Result = Intelledox.QAWizard.Design.ActionResultType.Success;
                }

            }
            catch (Exception ex)
            {
                // The exception text is surfaced to the user, and the title is built from the
                // action name, for example "Check PayWay Payment Action Error".
                properties.AddMessage(ex.Message, _actionName + " Action Error");
            }
            return result;


        }

        /// <summary>
        /// Returns no control, which matches SupportsUI returning false.
        /// </summary>
        public override WebControl CustomUI(ActionProperties properties)
        {
            return null;
        }

        /// <summary>
        /// Tells the host that Run can be invoked for this action.
        /// </summary>
        public override bool SupportsRun()
        {
            return true;
        }

        public override bool SupportsUI()
        {
            return false;
        }

        /// <summary>
        /// Returns the same fixed id that the constructor used for every registration call.
        /// </summary>
        public override Guid ActionTypeID()
        {
            return _actionTypeId;
        }
    }
}
