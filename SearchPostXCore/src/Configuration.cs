/*
 * Persists notification rules by turning each ConditionAndAction into a small XML record and
 * storing the records as a string array under the key Notification, next to the sheet link and
 * sender address, which are stored as plain strings. The first read parses every record into a
 * match condition and keeps the result in a private field, so later reads return that same array.
 * The setter writes the records first and then replaces that field, which keeps storage and cache
 * in step.
 */
using HttpBotFramework.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using GroupsMonitorXCore;

namespace SearchPostXCore
{
    public class Configuration : CoreConfiguration
    {
        protected override string AppName
        {
            get
            {
                return "SearchPostX";
            }
        }

        public string GoogleSheetUrl
        {
            get
            {
                // Returns the given default link whenever nothing has been stored under
                // GoogleSheetUrl.
                return ReadString("GoogleSheetUrl", "https://docs.google.com/spreadsheets/d/SPREADSHEET_ID/edit#gid=0");
            }
            set
            {
                WriteString("GoogleSheetUrl", value);
            }
        }

        public string SenderGmail
        {
            get
            {
                // Stored under the key Gmail, not SenderGmail, so changing the key would hide
                // addresses that are already saved.
                return ReadString("Gmail", "");
            }
            set
            {
                WriteString("Gmail", value);
            }
        }
        /// <summary>
        /// Kept only on this object: unlike its neighbours it never goes through WriteString, so it
        /// is not saved with the other settings.
        /// </summary>
        public string SenderGmailPassword
        {
            get;
            set;
        }

        public ConditionAndAction[] ConditionList
        {
            get
            {
                // The stored records are parsed only on the first read, and the cached array is
                // returned as is after that.
                if (_ConditionList == null)
                {
                    var xmlList = ReadStringArray("Notification");
                    _ConditionList = xmlList.Select(xml =>
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(xml);
                        var xmlNotification = doc.SelectSingleNode("Notification");
                        MatchCondition condition = new MatchCondition();
                        // Only direct children are searched, so the Email inside Condition (a
                        // match entity) and the Email directly under Notification (the alert
                        // address) never get mixed up.
                        var xmlCondition = xmlNotification.SelectSingleNode("Condition");
                        if (xmlCondition != null)
                        {
                            // A Condition record must hold an Operator element, and any text other
                            // than AND or OR stops the whole load with an exception.
                            var opVal = xmlCondition.SelectSingleNode("Operator").InnerText;
                            switch (opVal)
                            {
                                case "AND":
                                    condition.Operator = MatchCondition.Operators.And;
                                    break;
                                case "OR":
                                    condition.Operator = MatchCondition.Operators.Or;
                                    break;
                                default:
                                    throw new NotImplementedException("unknown operator " + opVal);
                            }
                            List<MatchEntity> entities = new List<MatchEntity>();
                            var xmlWordList = xmlCondition.SelectNodes("Word");
                            foreach (XmlNode xmlWord in xmlWordList)
                            {
                                // Each Word needs both an ExactMatch and a Text child, and only
                                // the exact text true turns exact matching on, so True or 1 reads
                                // as false.
                                bool exactMatch = (xmlWord.SelectSingleNode("ExactMatch").InnerText == "true");
                                string text = xmlWord.SelectSingleNode("Text").InnerText;
                                entities.Add(new Word() { ExactMatch = exactMatch, Text = text });
                            }
                            // Email and Event are read by presence alone, at most once each, and
                            // always after the words, so a rule saved as Email then Word sale
                            // reloads as Word sale then Email, and two Email entities reload as
                            // one.
                            var xmlEmail = xmlCondition.SelectSingleNode("Email");
                            if (xmlEmail != null)
                            {
                                entities.Add(new Email());
                            }
                            var xmlEvent = xmlCondition.SelectSingleNode("Event");
                            if (xmlEvent != null)
                            {
                                entities.Add(new Event());
                            }
                            condition.Entities = entities.ToArray();
                        }
                        else
                        {
                            // A record with no Condition is read from a single Word child and
                            // becomes an AND over one non-exact word. An empty word makes the
                            // lambda return null, so the Where below drops that record.
                            var word = xmlNotification.SelectSingleNode("Word").InnerText;
                            if (String.IsNullOrEmpty(word))
                                return null;
                            condition.Operator = MatchCondition.Operators.And;
                            condition.Entities = new MatchEntity[] { new Word() { Text = word } };
                        }
                        // A missing alert address gives null rather than an error.
                        string email = xmlNotification.SelectSingleNode("Email")?.InnerText;
                        bool useGoogleSheet = (xmlNotification.SelectSingleNode("GoogleSheet")?.InnerText ?? "true") == "true";
                        return new ConditionAndAction() { Condition = condition, Email = email };
                    }).Where(ca => ca != null).ToArray();
                }
                return _ConditionList;
            }
            set
            {
                WriteStringArray("Notification", value.Select(cond =>
                {
                    XmlDocument doc = new XmlDocument();
                    var xmlNotification = doc.CreateElement("Notification");
                    doc.AppendChild(xmlNotification);
                    var xmlCondition = doc.CreateElement("Condition");
                    var xmlOperator = doc.CreateElement("Operator");
                    // Any operator other than And is written as OR.
                    xmlOperator.InnerText = cond.Condition.Operator == MatchCondition.Operators.And ? "AND" : "OR";
                    xmlCondition.AppendChild(xmlOperator);
                    foreach (var entity in cond.Condition.Entities)
                    {
                        if (entity is Email)
                        {
                            var xmlEmail = doc.CreateElement("Email");
                            // The value true is never read back, because the reader only checks
                            // whether the element exists.
                            xmlEmail.InnerText = "true";
                            xmlCondition.AppendChild(xmlEmail);
                        }
                        else if (entity is Event)
                        {
                            var xmlEvent = doc.CreateElement("Event");
                            xmlEvent.InnerText = "true";
                            xmlCondition.AppendChild(xmlEvent);
                        }
                        else if (entity is Word)
                        {
                            var xmlEntity = doc.CreateElement("Word");
                            var xmlExactMatch = doc.CreateElement("ExactMatch");
                            xmlExactMatch.InnerText = (entity as Word).ExactMatch ? "true" : "false";
                            xmlEntity.AppendChild(xmlExactMatch);
                            var xmlText = doc.CreateElement("Text");
                            xmlText.InnerText = (entity as Word).Text;
                            xmlEntity.AppendChild(xmlText);
                            xmlCondition.AppendChild(xmlEntity);
                        }
                    }
                    xmlNotification.AppendChild(xmlCondition);
                    // The address is written only when SendEmail is set, so otherwise the reader
                    // finds no Email child and leaves Email null.
                    if (cond.SendEmail)
                    {
                        var xmlEmail = doc.CreateElement("Email");
                        xmlEmail.InnerText = cond.Email;
                        xmlNotification.AppendChild(xmlEmail);
                    }
                    return doc.OuterXml;
                }).ToArray());
                // The cache is updated after the write, so the next read returns this array
                // instead of parsing the records again.
                _ConditionList = value;
            }
        }
        ConditionAndAction[] _ConditionList = null;
    }
}
