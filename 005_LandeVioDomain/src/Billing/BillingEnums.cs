namespace LandeVio.Domain.Billing;

/// <summary>Yearly is the launcher's name for Annual; both are the same value.</summary>
public enum BillingInterval { Monthly, Annual, Yearly = Annual }

public enum SubscriptionPlanTier { Starter, Pro, Enterprise }

public enum SubscriptionStatus { Trial, Active, PastDue, Canceled, Suspended, Expired }

public enum PromoCodeKind { Discount, FreeAccess, ExtraTrial }

public enum ManualPaymentRequestStatus { Pending, Approved, Rejected }
