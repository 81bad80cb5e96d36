/*
 * Plain data classes holding billet records with no behavior of their own: a Root pairs a meta
 * object with a list of billets, and each billet nests its beneficiary, final beneficiary, owner
 * with address, discounts and linked documents. Property names are kept lowercase with
 * underscores, so any code that matches names exactly depends on those spellings.
 */
using System.Collections.Generic;

public class Root
{
    public Meta meta { get; set; }
    /// <summary>
    /// No initializer creates this list, so it stays null until assigned; check before iterating.
    /// </summary>
    public List<BankBillet> data { get; set; }
}

public class BankBillet
{
    public Beneficiary beneficiary { get; set; }
    public FinalBeneficiary final_beneficiary { get; set; }
    public Owner owner { get; set; }
    /// <summary>
    /// Dates and amounts in this class are plain strings, so no format check or numeric parsing
    /// happens here.
    /// </summary>
    public string issue_date { get; set; }
    public string due_date { get; set; }
    public string currency { get; set; }
    public string cost { get; set; }
    public string cost_updated { get; set; }
    public List<Discount> discounts { get; set; }
    public string fine { get; set; }
    public string interest { get; set; }
    public string bar_code { get; set; }
    public string digitable_line { get; set; }
    public string pdf_path { get; set; }
    public List<LinkedDocument> linked_documents { get; set; }
    public string trust_level { get; set; }
    public string status { get; set; }
    public string document_number { get; set; }
    public string our_number { get; set; }
}

public class Beneficiary
{
    public string name { get; set; }
    public string document { get; set; }
    public string bank_number { get; set; }
    public string bank_name { get; set; }
}

public class FinalBeneficiary
{
    public string name { get; set; }
    public string document { get; set; }
}

public class Owner
{
    public string name { get; set; }
    public string document { get; set; }
    public Address address { get; set; }
}

public class Address
{
    public string uf { get; set; }
    public string city { get; set; }
    public string public_place { get; set; }
}

public class Discount
{
    public string currency { get; set; }
    /// <summary>
    /// Kept as text beside its own currency and date; nothing here parses it.
    /// </summary>
    public string value { get; set; }
    public string date { get; set; }
}

public class LinkedDocument
{
    public string document_type { get; set; }

    public string document_identifier { get; set; }
    public string search_id { get; set; }

    public string emitter_cnpj { get; set; }
}
