/*
 * Entity Framework entity for the Information set: a key/value record keyed by InfoKey. Both
 * properties report changes to the change tracker through ReportPropertyChanging and
 * ReportPropertyChanged. SetValidValue with false rejects null for both.
 */
using System;
using System.Data.Objects.DataClasses;
using System.Runtime.Serialization;

namespace GalneLor.Data.Database
{
    [Serializable]
    [EdmEntityType(NamespaceName="DOWModel", Name="Information")]
    [DataContract(IsReference=true)]
    
    public class Information : EntityObject
    {
        ///// <summary>
        ///// Create a new Information object.
        ///// </summary>
        public static Information CreateInformation(string infoKey, string infoValue)
        {
            // Builds a detached entity with both required values set. It joins a context only when
            // passed to AddToInformation or to the set's Add.
            Information information = new Information();
            information.InfoKey = infoKey;
            information.InfoValue = infoValue;
            return information;
        }

        #region Primitive Properties

        ///// <summary>
        ///// No Metadata Documentation available.
        ///// </summary>
        [EdmScalarProperty(EntityKeyProperty=true, IsNullable=false)]
        [DataMember()]
        public string InfoKey
        {
            get
            {
                return _InfoKey;
            }
            set
            {
                // Assigning the key its current value is ignored, so no change is reported for an
                // unchanged key.
                if (_InfoKey != value)
                {
                    this.ReportPropertyChanging("InfoKey");
                    _InfoKey = StructuralObject.SetValidValue(value, false, "InfoKey");
                    this.ReportPropertyChanged("InfoKey");
                }
            }
        }
        private string _InfoKey;
    
        ///// <summary>
        ///// No Metadata Documentation available.
        ///// </summary>
        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMember()]
        public string InfoValue
        {
            get
            {
                return _InfoValue;
            }
            set
            {
                // Unlike InfoKey, every assignment reports a change, even when the value is the
                // same.
                this.ReportPropertyChanging("InfoValue");
                _InfoValue = StructuralObject.SetValidValue(value, false, "InfoValue");
                this.ReportPropertyChanged("InfoValue");
            }
        }
        private string _InfoValue;

        #endregion
    }
}
