# GCP load balancer: a regional network load balancer, a forwarding rule for TCP port {port} on a
# static address to a target pool with an HTTP health check. GcpProvider fills the placeholders in
# braces.

terraform {
  required_providers {
    google = { source = "hashicorp/google" }
  }
}

provider "google" {
  project = "{project_id}"
  region  = "{region}"
}

resource "google_compute_address" "main" {
  name   = "{resource_name}-ip"
  region = "{region}"
}

resource "google_compute_http_health_check" "main" {
  name = "{resource_name}-hc"
  port = {port}
}

resource "google_compute_target_pool" "main" {
  name          = "{resource_name}-pool"
  region        = "{region}"
  health_checks = [google_compute_http_health_check.main.name]
}

resource "google_compute_forwarding_rule" "main" {
  name       = "{resource_name}"
  region     = "{region}"
  ip_address = google_compute_address.main.address
  port_range = "{port}"
  target     = google_compute_target_pool.main.id
}

output "resource_id" {
  value = google_compute_forwarding_rule.main.id
}

output "public_ip" {
  value = google_compute_address.main.address
}
